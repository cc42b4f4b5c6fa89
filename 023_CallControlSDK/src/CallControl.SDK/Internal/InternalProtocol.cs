/*
 * Each nonzero value is a distinct power of two, so values combine as bit flags, and None means no
 * bits set.
 */
namespace CallControlSDK;

public enum InternalProtocol
{
    None = 0,
    Standard = 1,
    Exclusive = 2,
    Replicant = 4,
    VoipCallCoordinator = 8
}
