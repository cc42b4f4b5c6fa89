namespace LensControlService.Events;

/// <summary>
/// One step of a stepped firmware upgrade succeeded; the next step, if any, is to follow.
/// </summary>
public record DfuStepSucceeded : IEvent
{
    public string DeviceId { get; init; } = "";
    public string Pid { get; init; } = "";
    public string CurrentVersion { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public bool IsExplicitVersion { get; init; }
}
