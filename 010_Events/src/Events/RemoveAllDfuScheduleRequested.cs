namespace LensControlService.Events;

/// <summary>
/// A policy disabled or re-enabled firmware updates of a device.
/// </summary>
public record RemoveAllDfuScheduleRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public bool DfuDisabledForDevice { get; init; }
}
