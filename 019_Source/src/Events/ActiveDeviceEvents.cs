/*
 * Event payloads for requesting an active device for a plugin and announcing the device chosen;
 * unset fields default to an empty GUID, empty strings, PID zero, and the All connection type.
 */
using CallControl.Softphones;
using LensControlService.Events;

namespace CallControl.Events;

public class ActiveDeviceRequested : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public SupportedDeviceConnectionType ConnectionType { get; init; } = SupportedDeviceConnectionType.All;
}

public class ActiveDeviceSelected : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string DevicePath { get; init; } = string.Empty;
    public uint DevicePid { get; init; }
}
