namespace LensControlService.Events;

/// <summary>
/// Whether a softphone reports a call.
/// </summary>
public record SoftphoneInCallUpdated : IEvent
{
    public bool InCall { get; init; }
}
