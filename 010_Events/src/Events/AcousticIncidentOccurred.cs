namespace LensControlService.Events;

/// <summary>
/// A headset limited a loud sound (acoustic incident).
/// </summary>
public record AcousticIncidentOccurred : IEvent
{
    public string DevicePath { get; init; } = "";
    public string GainThreshold { get; init; } = "";
    public string DurationThreshold { get; init; } = "";
    public string ActiveLimiters { get; init; } = "";
    public string Duration { get; init; } = "";
    public string PreLimiterSplEstimate { get; init; } = "";
    public string PostLimiterSplEstimate { get; init; } = "";
    public string CallId { get; init; } = "";
    public string EventTime { get; init; } = "";
}
