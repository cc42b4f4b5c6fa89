namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// Apple's phones and computers show up on the bus too; the service does not manage them.
/// </summary>
internal static class AppleDevices
{
    private const int AppleVendorId = 0x05AC;

    public static bool IsAppleDevice(int vendorId) => vendorId == AppleVendorId;
}
