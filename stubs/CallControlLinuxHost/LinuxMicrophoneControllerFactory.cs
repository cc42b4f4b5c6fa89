// Stand-in for 004's MicrophoneControllerFactory on Linux: creates the microphone stand-in, LinuxMicrophoneController.
using CallControl.CallControlProvider;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Linux;

public sealed class LinuxMicrophoneControllerFactory(ILoggerFactory loggerFactory) : IMicrophoneControllerFactory
{
    public IMicrophoneController Create() => new LinuxMicrophoneController(loggerFactory.CreateLogger<LinuxMicrophoneController>());
}
