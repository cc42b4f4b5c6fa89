using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities;

/// <summary>
/// Tells the service's software components (the Lens Desktop application) from hardware devices by their ids.
/// </summary>
public static class ApplicationInfoProvider
{
    private const string LensDesktopComponentPrefix = "lens-desktop";

    /// <summary>
    /// True for the id of a software component ("lens-desktop-windows", "lens-desktop-mac", ...), which the
    /// software update handles instead of a device firmware update.
    /// </summary>
    public static bool IsSoftwareComponent(string? deviceId) =>
        deviceId?.StartsWith(LensDesktopComponentPrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// True for the Lens device id of this application, which registration with the Lens cloud keeps in the
    /// key-value database ("DeviceId").
    /// </summary>
    public static bool IsLensDesktopApplication(string? deviceId, IKeyValueDatabase keyValueDatabase) =>
        !string.IsNullOrEmpty(deviceId) && string.Equals(deviceId, keyValueDatabase.Read(Keys.DeviceId), StringComparison.OrdinalIgnoreCase);
}
