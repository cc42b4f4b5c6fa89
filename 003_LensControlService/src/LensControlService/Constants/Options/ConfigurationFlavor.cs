namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// String constants rather than an enum, matching the string type of
/// ServiceOptions.ConfigurationFlavor. The spaces are part of each value.
/// </summary>
public sealed class ConfigurationFlavor
{
    public const string LensDesktop = "Lens Desktop";

    /// <summary>
    /// "Lens Room Pro" OEM, only that, the method to show batery charge differs
    /// relative to the other flavors
    /// </summary>
    public const string LensRoom = "Lens Room";

    /// <summary>
    /// "DA300-PRODUCTION" OEM
    /// </summary>
    public const string Vanilla = "Vanilla";

    /// <summary>
    /// "Device Update Utility" OEM
    /// </summary>
    public const string StandaloneDFU = "Standalone DFU";

    public const string ValnenexStudio = "Valnenex Studio";
}
