namespace LensControlService.Events;

/// <summary>
/// Whether the user is in a call.
/// </summary>
public record InCallUpdated : IEvent
{
    public bool IsInCall { get; init; }
}
