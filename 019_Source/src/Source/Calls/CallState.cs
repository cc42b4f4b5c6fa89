/*
 * Lifecycle states held in ICall.State; Unknown is the zero default.
 */
namespace CallControl.Calls;

public enum CallState
{
    Unknown = 0,
    Incoming = 1,
    Outgoing = 2,
    Active = 3,
    Held = 4,
    Ended = 5
}
