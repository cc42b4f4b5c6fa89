namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class DeviceSettingsOptions
{
    public const string OptionsSection = "DeviceSettings";

    public long MaximumSlewSeconds { get; set; } = 15; // how long should we wait for a device to slew after setting the "image_position" setting

    public string[] CacheableSettings { get; set; } = [];

    /// <summary>
    /// A double, so fractional TTLs such as 0.5 seconds can be configured.
    /// </summary>
    public double SettingValueCacheTtlSeconds { get; set; } = 2;
}
