/*
 * Support and lifecycle levels for a device; Prerelease is 0 and so the default.
 */
namespace LensControlService.Utilities;

public enum DeviceSupportState
{
    Prerelease,
    ReleasedUpdateRequired,
    Released,
    NearEndOfLife,
    EndOfLife,
    Supported,
    DeviceIsEndOfLife,
    NotSupportedByProduct,
    SupportLevelRequiresUpgrade
}
