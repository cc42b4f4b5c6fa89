namespace LensControlService.Events;

/// <summary>
/// A client asks for the value of one setting of a device.
/// </summary>
public record DeviceSettingValueRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
}
