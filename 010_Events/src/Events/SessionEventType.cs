namespace LensControlService.Events;

/// <summary>
/// What happened to the user's session.
/// </summary>
public enum SessionEventType
{
    LoggedIn,
    LoggedOut,
    Locked,
    Unlocked,
}
