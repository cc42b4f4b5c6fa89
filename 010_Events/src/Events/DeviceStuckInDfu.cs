namespace LensControlService.Events;

/// <summary>
/// A device stays in firmware-update mode.
/// </summary>
public record DeviceStuckInDfu : IEvent
{
    public string DeviceId { get; init; } = "";
}
