/*
 * Immutable snapshot of a device's firmware update, keyed by DfuRequestId, carrying its schedule
 * state, archive download state and byte counts, progress text, and failure details.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>
/// Progress and outcome of a device's firmware update.
/// </summary>
public record DfuStatusChanged : IEvent
{
    public Guid DfuRequestId { get; init; }
    public string DeviceId { get; init; } = "";
    public string LensDeviceId { get; init; } = "";
    public string FirmwareVersion { get; init; } = "";
    public DfuStatus ScheduleStatus { get; init; }
    public DownloadStatus DfuFileDownloadStatus { get; init; }
    public string ArchiveFile { get; init; } = "";
    public string Progress { get; init; } = "";
    /// <summary>
    /// Nullable, unlike the string and enum members, so an unset count stays null rather than zero.
    /// </summary>
    public long? DfuFileDownloadProgressTotal { get; init; }
    public long? DfuFileDownloadProgressReceived { get; init; }
    public DfuFailedToStartEvents? FailedToStartStatus { get; init; }
    public DfuFailedInProcessEvents? DfuFailedInProcessStatus { get; init; }
    public int? ExecutorReturn { get; init; }
}
