namespace LensControlService.Events;

/// <summary>
/// An analytics report for the Lens cloud.
/// </summary>
public record LensAnalyticsReport : IEvent
{
    public string EventType { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public object EventData { get; init; } = new();
}
