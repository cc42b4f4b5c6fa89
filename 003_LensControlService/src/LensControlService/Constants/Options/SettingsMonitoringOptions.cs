/*
 * Values for the "SettingsMonitoring" section: monitoring is off by default, with intervals of 1
 * and 300.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class SettingsMonitoringOptions
{
    public const string SettingsMonitoring = "SettingsMonitoring";

    public bool Enabled { get; set; }
    public long MinimumInterval { get; set; } = 1;
    public long FallbackInterval { get; set; } = 300;
    public bool ForceFallbackInterval { get; set; }
}
