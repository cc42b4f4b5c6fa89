namespace LensControlService.Events;

/// <summary>
/// A client asks for all settings of a device.
/// </summary>
public record DeviceSettingsRequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
