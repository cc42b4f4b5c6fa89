// Stand-in for the WinRT microphone capture (004's MediaCaptureMicrophoneController) on Linux, which keeps a Bluetooth
// headset's microphone open during calls: it holds the capture device that it is connected to and whether its
// microphone is open or closed, and logs each change.
using CallControl.CallControlProvider;
using CallControl.Devices;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Linux;

public sealed class LinuxMicrophoneController(ILogger<LinuxMicrophoneController> logger) : IMicrophoneController
{
    private string? device;
    private bool open;

    public void Connect(ISystemAudioDevice device)
    {
        Disconnect();
        this.device = device?.GetDeviceInterfaceFriendlyName();
        logger.LogInformation("Microphone connected: {Device}", this.device);
    }

    public void Disconnect()
    {
        Close();
        if (this.device is not null)
        {
            logger.LogInformation("Microphone disconnected: {Device}", this.device);
            this.device = null;
        }
    }

    public void Open()
    {
        if (this.device is not null && !this.open)
        {
            this.open = true;
            logger.LogInformation("Microphone open: {Device}", this.device);
        }
    }

    public void Close()
    {
        if (this.open)
        {
            this.open = false;
            logger.LogInformation("Microphone closed: {Device}", this.device);
        }
    }

    public void Dispose() => Disconnect();
}
