namespace LensControlService.Events;

/// <summary>
/// The maintenance window for automatic updates is to change.
/// </summary>
public record DfuAutomaticUpdateSettingsChangeRequested : IEvent
{
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public string CheckInterval { get; init; } = "";
    public bool DisableMTRUpdate { get; init; }
}
