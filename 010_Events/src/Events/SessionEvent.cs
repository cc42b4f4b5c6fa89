namespace LensControlService.Events;

/// <summary>
/// The user logged in or out, or locked or unlocked the session.
/// </summary>
public record SessionEvent : IEvent
{
    public SessionEventType SessionEventType { get; init; }
}
