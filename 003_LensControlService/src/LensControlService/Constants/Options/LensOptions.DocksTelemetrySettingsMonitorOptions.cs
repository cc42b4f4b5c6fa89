/*
 * Dock telemetry monitor settings, nested in LensOptions.DocksTelemetrySettingsMonitor; each value
 * is false or zero until configured.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class DocksTelemetrySettingsMonitorOptions
{
    public bool Enabled { get; set; }
    public double PollingIntervalSeconds { get; set; }
    public long MaxAcceptableDockTimeDriftSeconds { get; set; }
    public double DockTimeSynchronizationRetryIntervalSeconds { get; set; }
    public int MaxDockTimeSynchronizationAttempts { get; set; }
}
