/*
 * Lists internal events, numbered from zero in declaration order, with Invalid pinned at 255,
 * outside that run.
 */
namespace CallControlSDK;

public enum InternalEvent
{
    ExclusiveEnabled,
    ExclusiveDisabled,
    MirrorHookOff,
    MirrorHookOn,
    MirrorRingOn,
    MirrorRingOff, 
    MirrorHoldOn,
    MirrorHoldOff,
    MirrorMuteOn,
    MirrorMuteOff,
    HID2TalkBtn,
    ProtocolChanged,
    HID2VolumeUp,
    HID2VolumeDown,
    HID2VoipRoutingLinkUp,
    HID2VoipRoutingLinkDown,
    Invalid = 255
}
