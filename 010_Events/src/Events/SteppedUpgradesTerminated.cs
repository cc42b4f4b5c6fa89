namespace LensControlService.Events;

/// <summary>
/// A device's stepped firmware upgrade has no further step.
/// </summary>
public record SteppedUpgradesTerminated : IEvent
{
    public string DeviceId { get; init; } = "";
}
