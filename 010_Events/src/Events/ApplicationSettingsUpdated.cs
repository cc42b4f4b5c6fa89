namespace LensControlService.Events;

/// <summary>
/// The maintenance window and update settings of the application changed; what is not set did not change.
/// The Lens cloud hears of them with the application's telemetry and preload settings.
/// </summary>
public record ApplicationSettingsUpdated : IEvent
{
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public string CheckInterval { get; init; } = "";
    public bool? DisableSoftwareUpdate { get; init; }
    public int? PostponeUpdateTimes { get; init; }
    public bool? ReportAcousticEvents { get; init; }
    public bool? TelemetryReportsEnabled { get; init; }
    public string? TelemetryReportsServer { get; init; }
    public bool Preload { get; init; }
}
