/*
 * Immutable earbud peer link status; side, primary flag and status text must all be set at
 * creation.
 */
using LensControlService.Utilities.Device;

namespace LensControlService.Utilities;

public record EarbudPeerConnectionStatus
{
    public required bool IsPrimaryDevice { get; init; }
    public required string Status { get; init; }
    public required EarbudSide EarbudSide { get; init; }
}
