namespace LensControlService.Events;

/// <summary>
/// A client asks whether a monitor has a firmware update.
/// </summary>
public record DisplayFirmwareUpdateCheckRequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
