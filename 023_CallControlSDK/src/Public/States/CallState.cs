/*
 * Call states numbered zero to six in declaration order, with Idle as zero.
 */
namespace CallControlSDK;

public enum CallState
{
    Idle,
    Incoming,
    Outgoing,
    Active,
    ActiveAndIncoming,
    ActiveAndHeld,
    Held
}
