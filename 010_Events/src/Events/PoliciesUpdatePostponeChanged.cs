namespace LensControlService.Events;

/// <summary>
/// A firmware or software update policy arrived for a device or an application: its target and how often the user may postpone it.
/// </summary>
public record PoliciesUpdatePostponeChanged : IEvent
{
    public string DeviceId { get; init; } = "";
    public string LensDeviceId { get; init; } = "";
    public string ApplicationDeviceId { get; init; } = "";
    public int AllowUpdatePostponeTimes { get; init; }
    public string Version { get; init; } = "";
    public bool? UseLatest { get; init; }
    public string ArchiveUrl { get; init; } = "";
    public string ReleaseNotesUrl { get; init; } = "";
    public bool IgnorePolicyDfuAndUseReleaseChannel { get; init; }
}
