/*
 * Immutable record of one headset acoustic incident: the limiter's thresholds and count, how long
 * it lasted, and sound level estimates before and after limiting.
 */
namespace LensControlService.Events;

/// <summary>
/// A headset limited a loud sound (acoustic incident).
/// </summary>
public record AcousticIncidentOccurred : IEvent
{
    public string DevicePath { get; init; } = "";
    public float GainThreshold { get; init; }
    public int DurationThreshold { get; init; }
    public int ActiveLimiters { get; init; }
    public int Duration { get; init; }
    public float PreLimiterSplEstimate { get; init; }
    public float PostLimiterSplEstimate { get; init; }
    /// <summary>
    /// Empty when not set.
    /// </summary>
    public string CallId { get; init; } = "";
    public string EventTime { get; init; } = "";
}
