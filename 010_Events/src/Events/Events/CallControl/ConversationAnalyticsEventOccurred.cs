namespace LensControlService.Events.Events.CallControl;

/// <summary>
/// A device reports conversation analytics.
/// </summary>
public record ConversationAnalyticsEventOccurred : IEvent
{
    public string DeviceId { get; init; } = "";
}
