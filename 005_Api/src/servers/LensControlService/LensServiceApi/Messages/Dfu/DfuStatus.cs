namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The state of a scheduled or running firmware update.
/// </summary>
public enum DfuStatus
{
    None,
    DfuRequested,
    Pending,
    Scheduled,
    ScheduledOnDevice,
    Preparing,
    Downloading,
    Installing,
    Executing,
    InProcess,
    Running,
    Busy,
    Warning,
    Completed,
    Finished,
    Success,
    DfuSuccessful,
    Failed,
    DfuFailed,
    FailedToSchedule,
    FirmwareMissingLanguage,
    Cancelled,
    Expired,
    Skipped,
    NotNeeded,
}
