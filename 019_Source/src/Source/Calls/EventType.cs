/*
 * Event kinds; Call is the only member and the zero default.
 */
namespace CallControl.Calls;

public enum EventType
{
    Call = 0
}
