using CallControl.CallControlProvider;

using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Win;

// Creates a MediaCaptureMicrophoneController for use within CallControlProvider,
// sourcing a logger from the host's ILoggerFactory.
internal class MicrophoneControllerFactory : IMicrophoneControllerFactory
{
    private readonly ILoggerFactory loggerFactory;

    public MicrophoneControllerFactory(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Each call returns a new controller holding no device; the caller owns it and must dispose
    /// it.
    /// </summary>
    public IMicrophoneController Create()
    {
        return new MediaCaptureMicrophoneController(loggerFactory.CreateLogger<MediaCaptureMicrophoneController>());
    }
}
