namespace CallControl.Plugin.Zoom;

/// <summary>
/// What a Zoom audio event means for the calls, as <see cref="ZoomCallStateMachine"/> works it out.
/// </summary>
public enum ZoomAggregateEvent
{
    Ignore,
    Unregistered,
    Ringing,
    OutgoingCallStarted,
    CallAccepted,
    CallAcceptedOrDeclined,
    RecreateCall,
    HookOffBackoff,
    CallEnded,
    EndCallConfirmationShowed,
    AllCallsEnded,
    Hold,
    Resume,
    Muted,
    UnMuted
}
