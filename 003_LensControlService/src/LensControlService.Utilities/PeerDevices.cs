using LensControlService.Utilities.Device;

namespace LensControlService.Utilities;

/// <summary>
/// The other parts of an earbud set: the peer earbud and the charge case.
/// </summary>
public record PeerDevices
{
    public PeerDeviceData? Earbud { get; init; }
    public PeerDeviceData? ChargeCase { get; init; }
    public EarbudSide? EarbudSide { get; init; }
}
