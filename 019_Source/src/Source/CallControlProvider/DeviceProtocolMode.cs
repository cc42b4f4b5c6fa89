/*
 * Protocol modes a device call controller reports. Each nonzero value is a distinct power of two.
 */
namespace CallControl.CallControlProvider;

public enum DeviceProtocolMode
{
    None = 0,
    Standard = 1,
    Exclusive = 2,
    Replicant = 4,
    VoipCallCoordinator = 8,
    Other = 16
}
