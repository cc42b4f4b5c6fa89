/*
 * Lists internal commands, numbered from zero in declaration order, with Invalid pinned at 255.
 */
namespace CallControlSDK;

public enum InternalCommand
{
    ExclusiveInc,
    ExclusiveDec,
    ExclusiveClear,
    MocHookOff,
    MocHookOn,
    MocFlash,
    Hid2Reject,
    Hid2VoipRoutingLinkUp,
    Hid2VoipRoutingLinkDown,
    Invalid = 255
}
