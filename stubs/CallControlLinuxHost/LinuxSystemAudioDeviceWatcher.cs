// Stand-in for the Windows Core Audio capture endpoints (004's WinSystemAudioDeviceWatcher) on Linux: the capture
// devices are the names listed in the configuration section "SystemAudioDevices", as the system would name the
// headsets' microphones. Each keeps its mute state and volume step in memory.
using CallControl.Devices;
using CallControl.Softphones;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Linux;

public sealed class LinuxSystemAudioDeviceWatcher : ISystemAudioDeviceWatcher
{
    private readonly List<ISystemAudioDevice> devices;

    public LinuxSystemAudioDeviceWatcher(IConfiguration configuration, ILogger<LinuxSystemAudioDeviceWatcher> logger)
    {
        this.devices = [.. configuration.GetSection("SystemAudioDevices").GetChildren()
            .Select(child => child.Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select((name, index) => new LinuxSystemAudioDevice($"linux-capture-{index}", name!, logger))];
        logger.LogInformation("Capture devices: [{Devices}]", string.Join(", ", this.devices.Select(d => d.GetDeviceInterfaceFriendlyName())));
    }

    // The configured devices stay attached while the app runs.
    public event Action<ISystemAudioDevice> DeviceAttached { add { } remove { } }

    public event Action<string> DeviceDetached { add { } remove { } }

    public ICollection<ISystemAudioDevice> GetCaptureDeviceList() => this.devices;

    private sealed class LinuxSystemAudioDevice(string id, string name, ILogger logger) : ISystemAudioDevice
    {
        private bool muted;
        private int volumeStep;

        public IEnumerable<IDeviceAudioSession> Sessions => [];

        public string GetSystemAudioDeviceId() => id;

        public string GetDeviceInterfaceFriendlyName() => name;

        public void SetActivated() => logger.LogInformation("{Device} activated", name);

        public void SetDeactivated() => logger.LogInformation("{Device} deactivated", name);

        public bool SetMuted(bool isMuted)
        {
            muted = isMuted;
            logger.LogInformation("{Device} muted: {Muted}", name, muted);
            return true;
        }

        public void VolumeUp() => logger.LogInformation("{Device} volume step {Step}", name, ++volumeStep);

        public void VolumeDown() => logger.LogInformation("{Device} volume step {Step}", name, --volumeStep);

        public Guid? GetContainerId() => null;

        public void Dispose()
        {
        }
    }
}
