/*
 * Direction of an ICall; the zero default value is IncomingCall.
 */
namespace CallControl.Calls;

public enum CallType
{
    IncomingCall = 0,
    OutgoingCall = 1
}
