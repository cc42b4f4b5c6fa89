namespace LensControlService.Events;

/// <summary>
/// Whether a device's battery holds enough charge for a firmware update has changed.
/// </summary>
public record DfuBatterySufficiencyChanged : IEvent
{
    public string DeviceId { get; init; } = "";
    public bool Sufficient { get; init; }
}
