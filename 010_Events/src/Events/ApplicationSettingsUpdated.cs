namespace LensControlService.Events;

/// <summary>
/// The maintenance window and update settings of the application changed.
/// </summary>
public record ApplicationSettingsUpdated : IEvent
{
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public string CheckInterval { get; init; } = "";
    public bool DisableSoftwareUpdate { get; init; }
    public int PostponeUpdateTimes { get; init; }
}
