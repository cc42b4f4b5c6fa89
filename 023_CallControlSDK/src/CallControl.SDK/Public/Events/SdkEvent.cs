/*
 * Lists public events, numbered from zero in declaration order, with Invalid pinned at 255.
 */
namespace CallControlSDK;

public enum SdkEvent
{
    Answer,
    Terminate,
    Reject,
    Hold,
    Resume,
    Redial,
    Flash,
    Mute,
    Unmute,
    Disconnect,
    ConnectSuccess,
    ConnectFailed,
    Invalid = 255
}
