/*
 * Immutable snapshot of one device's DFU run, used as a report's EventData and replaced through
 * `with` copies. Percentages are strings defaulting to "0", and durations stay null until
 * computed.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.AnalyticsTelemetry.Reporters;

public record DfuStatusBody
{
    public required string DeviceID { get; init; }

    public required DfuStatus DfuStatus { get; init; }

    public required DownloadStatus DownloadStatus { get; init; }
    
    public string Pid { get; init; } = "";

    public string ArchiveFile { get; init; } = "";

    public string DfuPercentComplete { get; init; } = "0";

    public string DownloadPercentComplete { get; init; } = "0";

    public string LastVersion { get; init; } = "";

    public string FailureReason { get; init; } = "";

    public TimeSpan? DfuDownloadDuration { get; init; } = null;

    public TimeSpan? DfuInstallationDuration { get; init; } = null;
}
