/*
 * Follows one device's DFU run through successive DfuStatusChanged events. It keeps a
 * DfuStatusBody snapshot, four UTC timestamps and a flag that limits the execution report to once
 * per run. CanReportOnEvent first moves the timestamps and the flag according to the schedule
 * status. It then rebuilds the snapshot from the event through the Get helpers and wraps it in a
 * LensAnalyticsReport when needed. Reports go out on scheduling, on the first executing event
 * naming an archive file, and on Completed, Failed or Warning.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.AnalyticsTelemetry.Reporters;

public sealed class DfuStatusReporter : IDfuStatusReporter
{
    private readonly IFileSystem secureFileSystem;
    private readonly ILogger<DfuStatusReporter> logger;

    private string EventType { get; } = "DeviceEvent.DfuStatus";

    private string DeviceId { get; init; }

    private string Pid { get; init; }

    /// <summary>
    /// Set once the execution start is reported; cleared by Completed, Failed, Warning, Cancelled
    /// or None so the next run can report it again.
    /// </summary>
    private bool ExecutingReported { get; set; }

    private DateTime? DfuDownloadStartedTimestamp { get; set; }

    private DateTime? DfuDownloadFinishedTimestamp { get; set; }

    private DateTime? DfuInstallationStartedTimestamp { get; set; }

    private DateTime? DfuInstallationFinishedTimestamp { get; set; }

    private string DeviceVersion { get; set; }

    /// <summary>
    /// Replaced with new record instances, never changed in place, so a report already published
    /// keeps the values it was built with.
    /// </summary>
    private DfuStatusBody DfuBody { get; set; }

    public DfuStatusReporter(DeviceData deviceData, IFileSystem secureFileSystem, ILogger<DfuStatusReporter> logger)
    {
        this.secureFileSystem = secureFileSystem;
        this.logger = logger;

        DeviceId = deviceData.LensDeviceId;
        Pid = deviceData.Pid;
        DeviceVersion = deviceData.FirmwareVersion;
        // Starts from a blank snapshot so a device update arriving before any DFU event still has
        // a body to copy.
        DfuBody = NewDfuState();
    }

    public IDfuStatusReporter OnDeviceUpdate(DeviceData deviceData)
    {
        // Only the firmware version changes; DeviceId and Pid stay as given at construction.
        // Returns this so the service's map keeps the same instance.
        DeviceVersion = deviceData.FirmwareVersion;
        DfuBody = DfuBody with
        {
            LastVersion = DeviceVersion
        };
        return this;
    }
    
    public bool CanReportOnEvent(DfuStatusChanged dfuStatusChanged, out LensAnalyticsReport? body)
    {
        // Events for another device are ignored and leave all state untouched.
        if (dfuStatusChanged.LensDeviceId != DeviceId)
        {
            body = null;
            return false;
        }

        var shouldReport = false;
        switch (dfuStatusChanged.ScheduleStatus)
        {
            case DfuStatus.ScheduledOnDevice:
                logger.LogInformation("Reporting DFU scheduled to cloud for lens device {deviceID}", DeviceId);
                // Clears every timestamp so durations from an earlier run cannot leak into this
                // one.
                DfuDownloadStartedTimestamp = DfuDownloadFinishedTimestamp = DfuInstallationStartedTimestamp = DfuInstallationFinishedTimestamp = null;
                shouldReport = true;
                break;
            case DfuStatus.Executing:
                // For example, an executing event with download status None and no earlier
                // Downloading event stamps only the finish, so the download duration stays null.
                if (DfuDownloadStartedTimestamp == null &&
                    dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.Downloading)
                {
                    DfuDownloadStartedTimestamp = DateTime.UtcNow;
                }

                if (DfuDownloadFinishedTimestamp is null &&
                    (dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.Download_Complete ||
                     dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.None))
                {
                    DfuDownloadFinishedTimestamp = DateTime.UtcNow;
                }

                // Only the first executing event that names an archive file is reported and starts
                // the installation clock; later executing events update the body silently.
                if (!ExecutingReported && !string.IsNullOrWhiteSpace(dfuStatusChanged.ArchiveFile))
                {
                    DfuInstallationStartedTimestamp = DateTime.UtcNow;
                    ExecutingReported = true;
                    logger.LogInformation("Reporting DFU execution started to cloud for lens device {deviceID} with file {archiveFile}",
                        DeviceId, dfuStatusChanged.ArchiveFile);
                    shouldReport = true;
                }
                break;
            case DfuStatus.Completed:
            case DfuStatus.Failed:
            case DfuStatus.Warning:
                logger.LogInformation("Reporting DFU execution completed to cloud for lens device {deviceID} with final status {status}",
                    DeviceId, dfuStatusChanged.ScheduleStatus);
                // Terminal statuses stop the installation clock and clear the flag so a following
                // run reports its execution start again.
                DfuInstallationFinishedTimestamp = DateTime.UtcNow;
                ExecutingReported = false;
                shouldReport = true;
                break;
            case DfuStatus.Cancelled:
            case DfuStatus.None:
                // Statuses not listed in the switch change no timing state and report nothing.
                ExecutingReported = false;
                shouldReport = false;
                break;
        }

        // The body is refreshed for every event from this device, reported or not. This happens
        // before the report is built, so a report carries this event's values.
        DfuBody = UpdateStatus(dfuStatusChanged);
        body = shouldReport ? GetReport() : null;
        
        return shouldReport;
    }

    private DfuStatusBody UpdateStatus(DfuStatusChanged dfuStatusChanged)
    {
        // A newly scheduled run starts from a fresh body, dropping the previous archive name,
        // percentages, failure reason and durations.
        if (dfuStatusChanged.ScheduleStatus == DfuStatus.ScheduledOnDevice)
        {
            return InitialDfuStatus(dfuStatusChanged);
        }
        
        return DfuBody with
        {
            DfuStatus = dfuStatusChanged.ScheduleStatus,
            DownloadStatus = dfuStatusChanged.DfuFileDownloadStatus,
            DfuPercentComplete = GetDfuPercentComplete(dfuStatusChanged),
            DownloadPercentComplete = GetDownloadPercentComplete(dfuStatusChanged),
            ArchiveFile = GetArchiveFileName(dfuStatusChanged),
            FailureReason = GetDfuFailureReason(dfuStatusChanged),
            DfuDownloadDuration = GetDfuDownloadDuration(),
            DfuInstallationDuration = GetDfuInstallationDuration()
        };
    }

    private LensAnalyticsReport GetReport()
    {
        return new LensAnalyticsReport
        {
            EventType = EventType,
            DeviceId = DeviceId,
            EventData = DfuBody
        };
    }

    private DfuStatusBody NewDfuState()
    {
        return new DfuStatusBody()
        {
            DeviceID = DeviceId,
            DfuStatus = DfuStatus.None,
            DownloadStatus = DownloadStatus.None,
            Pid = Pid,
            LastVersion = DeviceVersion
        };
    }

    private DfuStatusBody InitialDfuStatus(DfuStatusChanged dfuStatusChanged)
    {
        logger.LogInformation("Initializing DFU status for file {deviceId}", DeviceId);
        return NewDfuState() with
        {
            DfuStatus = dfuStatusChanged.ScheduleStatus,
            DownloadStatus = dfuStatusChanged.DfuFileDownloadStatus
        };
    }
    
    private string GetArchiveFileName(DfuStatusChanged dfuStatusChanged)
    {
        // The first non-blank archive path is passed through secureFileSystem.GetFileName and then
        // kept, ignoring later paths, until the next scheduling resets the body.
        if (string.IsNullOrWhiteSpace(DfuBody.ArchiveFile)
            && !string.IsNullOrWhiteSpace(dfuStatusChanged.ArchiveFile))
        {
            return secureFileSystem.GetFileName(dfuStatusChanged.ArchiveFile);
        }

        return DfuBody.ArchiveFile;
    }

    private string GetDfuPercentComplete(DfuStatusChanged dfuStatusChanged)
    {
        // For example, a last value of "42" stays "42" when a Failed event reports "100".
        // Completed always shows "100", and any other event passes its Progress through.
        if (dfuStatusChanged is { Progress: "100", ScheduleStatus: DfuStatus.Failed })
        {
            return DfuBody.DfuPercentComplete;
        }

        if (dfuStatusChanged.ScheduleStatus == DfuStatus.Completed)
        {
            return "100";
        }
        
        return dfuStatusChanged.Progress;
    }
    
    private string GetDownloadPercentComplete(DfuStatusChanged dfuStatusChanged)
    {
        // Without both counts the previous percentage is kept.
        if (dfuStatusChanged.DfuFileDownloadProgressTotal == null
            || dfuStatusChanged.DfuFileDownloadProgressReceived == null)
        {
            return DfuBody.DownloadPercentComplete;
        }

        var downloadTotal = 
            dfuStatusChanged.DfuFileDownloadProgressTotal ?? 0;
        var downloadReceived = 
            dfuStatusChanged.DfuFileDownloadProgressReceived ?? 0;
        // Example: 512 of 2048 gives 25. Math.Round rounds halves to even, so 1 of 8 (12.5) gives
        // 12. A zero total gives 0.
        var percent = downloadTotal != 0
            ? Math.Round(downloadReceived * 100.0 / downloadTotal)
            : 0;
        // A 100 that comes with Download_Failed keeps the previous percentage.
        if (percent == 100 && dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.Download_Failed)
        {
            return DfuBody.DownloadPercentComplete;
        }
        
        return percent.ToString() ?? "0";
    }

    private static string GetDfuFailureReason(DfuStatusChanged dfuStatusChanged)
    {
        // Takes FailedToStartStatus over DfuFailedInProcessStatus. Any event that is not a failure
        // clears the reason to empty.
        if (dfuStatusChanged.ScheduleStatus == DfuStatus.Failed ||
            dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.Download_Failed)
        {
            if (dfuStatusChanged.FailedToStartStatus != null)
            {
                return dfuStatusChanged.FailedToStartStatus.ToString() ?? "";
            }

            if (dfuStatusChanged.DfuFailedInProcessStatus != null)
            {
                return dfuStatusChanged.DfuFailedInProcessStatus.ToString() ?? "";
            }
        }

        return "";
    }

    private TimeSpan? GetDfuDownloadDuration()
    {
        // All three stamps must be set, so the download duration appears only once the
        // installation has started.
        if (DfuDownloadStartedTimestamp != null && DfuInstallationStartedTimestamp != null
            && DfuDownloadFinishedTimestamp != null && DfuDownloadStartedTimestamp != null)
        {
            return DfuDownloadFinishedTimestamp - DfuDownloadStartedTimestamp;
        }

        return null;
    }
    
    private TimeSpan? GetDfuInstallationDuration()
    {
        // Set once both installation stamps exist, that is on a terminal event after a reported
        // execution start.
        if (DfuInstallationStartedTimestamp != null && DfuInstallationFinishedTimestamp != null
            && DfuInstallationFinishedTimestamp != null && DfuInstallationStartedTimestamp != null)
        {
            return DfuInstallationFinishedTimestamp - DfuInstallationStartedTimestamp;
        }

        return null;
    }
}
