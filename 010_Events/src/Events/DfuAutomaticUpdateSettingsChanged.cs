namespace LensControlService.Events;

/// <summary>
/// The time window and interval of automatic firmware updates have changed.
/// </summary>
public record DfuAutomaticUpdateSettingsChanged : IEvent
{
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public string CheckInterval { get; init; } = "";
    public bool DisableMTRUpdate { get; init; }
}
