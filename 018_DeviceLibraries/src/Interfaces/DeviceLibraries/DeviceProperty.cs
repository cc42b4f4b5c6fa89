namespace LensControlService.DeviceLibraries;

/// <summary>
/// The fixed properties of a device that the device library reads.
/// </summary>
public enum DeviceProperty
{
    Name,
    SerialNumber,
    FirmwareVersion,
    FirmwareComponents,
    ProductFunction,
    Vendor,
    VersionNumber,
    BladerunnerAddress,
    TattooSerialNumber,
    BuildCode,
}
