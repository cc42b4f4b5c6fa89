/*
 * Runs one scheduled firmware update (DFU) request for one device: it picks an executor, finds or
 * downloads a firmware archive, runs the executor, and maps the executor's exit code to a final
 * status. Status changes go through UpdateAndPublishStatus, which replaces the record held in
 * status and publishes it, so each later `with` copy builds on the latest state. ExecuteDfuRequest
 * is the entry point. It calls SetDfuFirmwareFile, which may call GetFirmwareInfo and
 * DownloadFirmware; these fill firmwareInfo and dfuFile, which ExecuteDfuRequest then reads.
 * Executor and downloader event handlers are attached only around the await that raises them and
 * are detached in finally blocks.
 */
using LensControlService.Utilities;
using LensControlService.Events;
using LensControlService.Executors;
using LensControlService.DfuExecution.Executor;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LensControlService.LensServiceApi.Messages;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utilities = LensControlService.Utilities;
namespace LensControlService.DfuExecution;

/// <summary>
/// One instance carries the mutable state of the single request taken from the DfuData given to the
/// constructor: the current status, the resolved firmware info, the archive path and the cancel
/// flag.
/// </summary>
internal sealed class DfuRequestHandler
{
    /// <summary>
    /// Exit code returned by the DFU executor when the device firmware version
    /// already matches the targeted dfu.zip version.
    /// </summary>
    private const int ExitCodeSameVersion = 42;

    /// <summary>
    /// Exit code returned by the DFU executor when the device firmware version is
    /// already the targeted version but the language variant does not exist in the package.
    /// </summary>
    private const int ExitCodeFirmwareMissingLanguage = 49;

    /// <summary>
    /// Its token is passed to the web downloader, so the firmware download can be stopped from
    /// outside this class.
    /// </summary>
    private readonly CancellationTokenSource cancellation;
    private readonly ScheduleDfuRequested dfuRequest;
    private readonly DeviceData deviceData;
    private readonly ISubscription subscription;
    private readonly ConstantsOptions constantsOptions;
    private readonly ILogger logger;
    private readonly IFileSystem fileSystem;
    private readonly ILocalDfuRepository localDfuRepository;
    private readonly IExecutor dfuExecutor;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;
    /// <summary>
    /// The last published status record. Every update is a `with` copy of it, so fields set
    /// earlier, such as ArchiveFile or FirmwareVersion, are carried into later publications.
    /// </summary>
    private DfuStatusChanged status;
    /// <summary>
    /// Starts as an empty instance and is replaced by GetFirmwareInfo. It becomes null when an id
    /// lookup finds no match; the null-conditional checks in SetDfuFirmwareFile handle that case.
    /// </summary>
    private SteppedFirmwareInfo firmwareInfo;
    /// <summary>
    /// Empty until it is set from the request, from an existing local file, or by ReportSucceeded.
    /// If it is still empty after SetDfuFirmwareFile, the executor is not run.
    /// </summary>
    private string dfuFile;
    /// <summary>
    /// Set only by ReportCanceled; DownloadFirmware returns false when it is true.
    /// </summary>
    private bool canceled;

    public DfuRequestHandler(
        IServiceProvider serviceProvider,
        ISubscription subscription,
        DfuData dfuData,
        CancellationTokenSource cancellation,
        ConstantsOptions constantsOptions)
    {
        this.subscription = subscription;
        logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<ILogger<DfuRequestHandler>>();
        fileSystem = serviceProvider.GetRequiredService<IFileSystem>();
        localDfuRepository = serviceProvider.GetRequiredService<ILocalDfuRepository>();
        dfuExecutor = serviceProvider.GetRequiredService<IExecutor>();
        webFileDownloader = serviceProvider.GetRequiredService<IWebFileDownloader>();
        firmwareVersionGetter = serviceProvider.GetRequiredService<IFirmwareVersionGetter>();
        dfuSupportedDevicesHelper = serviceProvider.GetRequiredService<IDfuSupportedDevicesHelper>();
        this.cancellation = cancellation;
        dfuRequest = dfuData.Request;
        deviceData = dfuData.DeviceData;
        this.constantsOptions = constantsOptions;
        status = dfuData.StatusChange;
        // Non-null defaults so the fields are usable before SetDfuFirmwareFile fills them.
        firmwareInfo = new SteppedFirmwareInfo();
        dfuFile = "";
    }

    public async Task<DfuStatus> ExecuteDfuRequest()
    {
        logger.LogInformation("Start processing DFU request {DfurequestId} for {DfurequestDeviceid}", dfuRequest.Id, dfuRequest.DeviceId);
        // The request is marked InProcess before the executor lookup, so subscribers see it was
        // picked up even if it then fails.
        UpdateAndPublishStatus(status with { ScheduleStatus = DfuStatus.InProcess });

        string? executorPath;
        bool recoveryMode = false;
        // The normal executor is tried first. Only when it yields no path is the stuck-DFU
        // executor used, and recoveryMode is set.
        executorPath = GetExecutorPath(deviceData);
        if (executorPath == null)
        {
            executorPath = GetStuckDfuExecutorPath(deviceData);
            recoveryMode = true;
            logger.LogInformation("Dfu with recovery mode for device with pid: {DevicedataPid}", deviceData.Pid);
        }

        // Both lookups returned null. The request fails with FailedToGetCorrectDfuExecutor and the
        // download is marked Cancelled, because no download was attempted.
        if (executorPath == null)
        {
            UpdateAndPublishStatus(status with
            {
                ScheduleStatus = DfuStatus.Failed,
                FailedToStartStatus = DfuFailedToStartEvents.FailedToGetCorrectDfuExecutor,
                DfuFileDownloadStatus = DownloadStatus.Cancelled
            });
            return DfuStatus.Failed;
        }
        else
        {
            if (recoveryMode)
            {
                // In recovery mode the product id used for the firmware lookup is the device Pid
                // minus one; for example, Pid "5" gives LensProductId "4". A non-numeric Pid makes
                // int.Parse throw here, before the try block, so the exception leaves
                // ExecuteDfuRequest.
                deviceData.LensProductId = (int.Parse(deviceData.Pid) - 1).ToString();
            }

            await SetDfuFirmwareFile();
            // When dfuFile is empty, SetDfuFirmwareFile has already published the reason, for
            // example NotNeeded for a matching version or Failed for a missing URL. That schedule
            // status is returned as-is.
            if (string.IsNullOrWhiteSpace(dfuFile))
            {
                logger.LogDebug("Dfu file is empty, not doing DFU. Status finished with: {StatusSchedulestatus} for device: {StatusDeviceid}", status.ScheduleStatus, status.DeviceId);
                return status.ScheduleStatus;
            }
        }

        try
        {
            // The handlers are attached before ProcessAsync, so progress and replug events raised
            // during execution are forwarded to subscribers.
            dfuExecutor.ProgressChanged += OnExecutorProgressChanged;
            dfuExecutor.ReplugDeviceState += OnExecutorReplugDeviceState;

            // A fresh DfuData carries the resolved archive path, the executor path and the
            // recovery flag to the executor. The LanguageId from the request is passed through.
            var data = new DfuData
            {
                Request = dfuRequest,
                FirmwarePath = dfuFile,
                ExecutorPath = executorPath,
                DeviceData = deviceData,
                RecoveryMode = recoveryMode,
                LanguageId = dfuRequest.LanguageId
            };
            var exitCode = await dfuExecutor.ProcessAsync(data);

            // Delete firmware file
            try
            {
                // The archive is deleted only after exit code 0 and only when its path contains
                // the program data folder (a substring check), so archives given by path elsewhere
                // are kept. A failed delete is only logged and does not change the result.
                if (exitCode == 0 && dfuFile.Contains(constantsOptions.DfuProgramDataPath))
                {
                    fileSystem.DeleteFile(dfuFile);
                    logger.LogInformation("Successfully deleted firmware file: {Dfufile}", dfuFile);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to delete firmware file: {Dfufile}. Exception: {Ex}", dfuFile, ex);
            }

            // Exit code 42 = "nothing to do / already at this version".
            DfuStatus finishStatus = exitCode switch
            {
                0 => DfuStatus.Finished,
                ExitCodeSameVersion => DfuStatus.NotNeeded,
                ExitCodeFirmwareMissingLanguage => DfuStatus.FirmwareMissingLanguage,
                _ => DfuStatus.Failed
            };

            // Mapping example: 0 gives Finished, 42 gives NotNeeded, 49 gives
            // FirmwareMissingLanguage, and any other code, such as 7, gives Failed. Only Failed
            // also gets DfuFailedInProcessStatus set to GenericDfuFailure in the published status.
            if (finishStatus == DfuStatus.NotNeeded)
            {
                logger.LogInformation("DFU executor reported device already up-to-date (exit code {ExitCode}) for device {DeviceId} - treating as NotNeeded",
                    exitCode, deviceData.DeviceId);
            }
            else if (finishStatus == DfuStatus.FirmwareMissingLanguage)
            {
                logger.LogWarning("DFU executor reported firmware package missing device language variant (exit code {ExitCode}) for device {DeviceId}",
                    exitCode, deviceData.DeviceId);
            }

            // Always use exitCode-based status.
            UpdateAndPublishStatus(status with
            {
                ScheduleStatus = finishStatus,
                DfuFailedInProcessStatus = finishStatus == DfuStatus.Failed ? DfuFailedInProcessEvents.GenericDfuFailure : null,
                ExecutorReturn = exitCode,
                FirmwareVersion = deviceData.FirmwareVersion
            });

            logger.LogInformation("DFU request {DfurequestId} for {DfurequestDeviceid} is completed.", dfuRequest.Id, dfuRequest.DeviceId);
            return finishStatus;
        }
        catch (Exception ex)
        {
            // Exceptions from ProcessAsync or from publishing are logged and returned as Failed.
            // No status is published here, so subscribers keep the last published record.
            logger.LogError("DFU request {DfurequestId} for {DfurequestDeviceid} failed: {Ex}", dfuRequest.Id, dfuRequest.DeviceId, ex);
            return DfuStatus.Failed;
        }
        finally
        {
            // Detaching keeps later runs of the same executor instance from calling into this
            // handler.
            dfuExecutor.ProgressChanged -= OnExecutorProgressChanged;
            dfuExecutor.ReplugDeviceState -= OnExecutorReplugDeviceState;
        }
    }

    /// <summary>
    /// There are two sources for the archive. An explicit FirmwareFile path is used as given, with
    /// no download. Otherwise firmware info is resolved and, unless the update is not needed, the
    /// file is downloaded.
    /// </summary>
    private async Task SetDfuFirmwareFile()
    {
        if (string.IsNullOrWhiteSpace(dfuRequest.FirmwareFile))
        {
            await GetFirmwareInfo();

            // If the url is null, then we cannot download the file.
            if (string.IsNullOrWhiteSpace(firmwareInfo?.Url))
            {
                // No URL is available, which also covers a null firmwareInfo from an unmatched id.
                // The request is marked Failed with the download NotStarted, and dfuFile stays
                // empty.
                logger.LogDebug("Firmware URL for device with id {DeviceId} is not available", deviceData.DeviceId);

                UpdateAndPublishStatus(status with
                {
                    ScheduleStatus = DfuStatus.Failed,
                    DfuFileDownloadStatus = DownloadStatus.NotStarted
                });
                return;
            }

            logger.LogTrace("Firmware info retrieved: {@Firmwareinfo}", firmwareInfo);
            logger.LogTrace("Device data: {@Devicedata}", deviceData);
            // The update is not needed when the firmware's product software version compares equal
            // to the device version and no language is requested, or when the info has no version.
            // For example, "1.2.3" against "1.2.3" with no LanguageId gives NotNeeded. With a
            // LanguageId set, an equal version is still downloaded and passed to the executor.
            if ((Utilities.VersionsHelper.Compare(firmwareInfo.ProductSoftwareVersion, deviceData.FirmwareVersion) == 0 && string.IsNullOrWhiteSpace(dfuRequest.LanguageId)) || string.IsNullOrEmpty(firmwareInfo?.Version))
            {
                logger.LogDebug("Firmware version for device with id {DeviceId} is up to date, DFU is not needed.", deviceData.DeviceId);

                UpdateAndPublishStatus(status with
                {
                    ScheduleStatus = DfuStatus.NotNeeded,
                    DfuFileDownloadStatus = DownloadStatus.NotNeeded
                });
                return;
            }

            await DownloadFirmware();
        }
        else
        {
            // Surrounding double quotes are stripped, so "\"a.zip\"" becomes a.zip. The path is
            // published as ArchiveFile with the download marked NotNeeded.
            dfuFile = dfuRequest.FirmwareFile.Trim('"');

            UpdateAndPublishStatus(status with
            {
                DfuFileDownloadStatus = DownloadStatus.NotNeeded,
                ArchiveFile = dfuFile
            });
        }
    }

    /// <summary>
    /// Picks the first available hint in this order: FirmwareUrl, then FirmwareId, then
    /// FirmwareVersion, then a newer stepped version for the device's current firmware.
    /// </summary>
    private async Task GetFirmwareInfo()
    {
        if (!string.IsNullOrWhiteSpace(dfuRequest.FirmwareUrl))
        {
            // With an explicit URL no cloud query is made. Both Version and ProductSoftwareVersion
            // come from the requested FirmwareVersion, and that value is what SetDfuFirmwareFile
            // compares against the device.
            firmwareInfo = new SteppedFirmwareInfo
            {
                Url = dfuRequest.FirmwareUrl,
                Id = dfuRequest.FirmwareId ?? "",
                Version = dfuRequest.FirmwareVersion ?? "",
                ProductSoftwareVersion = dfuRequest.FirmwareVersion ?? ""
            };
            return;
        }

        // If FirmwareId is provided, search for firmware by ID
        if (!string.IsNullOrWhiteSpace(dfuRequest.FirmwareId))
        {
            logger.LogDebug("Querying cloud for firmware info based on id: {DfurequestFirmwareid} ", dfuRequest.FirmwareId);
            var (firmwareInfoList, _) = await firmwareVersionGetter.GetAvailableFirmwareVersions(deviceData.LensProductId);
            // Takes the first entry whose Id matches. If there is none, firmwareInfo becomes null,
            // which SetDfuFirmwareFile treats as a missing URL.
            firmwareInfo = firmwareInfoList.FirstOrDefault(i => i.Id == dfuRequest.FirmwareId) is { } info
                ? new SteppedFirmwareInfo
                    { Url = info.Url, Id = info.Id ?? "", Version = info.Version ?? "" }
                : null!;
            return;
        }

        if (!string.IsNullOrWhiteSpace(dfuRequest.FirmwareVersion))
        {
            logger.LogDebug("Querying cloud for firmware info based on version: {DfurequestFirmwareversion} ",
                dfuRequest.FirmwareVersion);
            firmwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(deviceData.LensProductId,
                dfuRequest.FirmwareVersion, dfuRequest.FirmwareVersion, true);

            return;
        }

        logger.LogDebug("Trying to get firmware with this pid: {DevicedataLensproductid}", deviceData.LensProductId);
        // With no hint in the request, the getter is asked for a newer stepped version starting
        // from the device's current firmware version.
        firmwareInfo =
            await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId, deviceData.FirmwareVersion);
    }

    #region Actions

    /// <summary>
    /// The Report* methods handle downloader events and are attached only while DownloadFirmware
    /// awaits DownloadAsync. firmwareInfo is non-null here because downloading starts only after
    /// the URL check.
    /// </summary>
    private void ReportStarted(long fileSize)
    {
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadProgressTotal = fileSize,
            FirmwareVersion = firmwareInfo!.Version
        });
    }

    private void ReportProgress(long downloadedBytes)
    {
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadProgressReceived = downloadedBytes
        });
    }

    private void ReportCanceled()
    {
        // The flag is set before publishing so that DownloadFirmware's return value reflects the
        // cancellation.
        canceled = true;
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadStatus = DownloadStatus.Cancelled,
            ScheduleStatus = DfuStatus.Cancelled,
            DfuFileDownloadProgressReceived = null
        });
    }

    private void ReportSucceeded(string path)
    {
        // The only place where dfuFile receives the downloaded path. Clearing the total ends the
        // progress display for subscribers.
        dfuFile = path;
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadStatus = DownloadStatus.Succeeded,
            ArchiveFile = path,
            DfuFileDownloadProgressTotal = null
        });
    }

    /// <summary>
    /// The failure message is ignored; only the status fields are published.
    /// </summary>
    private void ReportFailed(string _)
    {
        UpdateAndPublishStatus(status with
        {
            ScheduleStatus = DfuStatus.Failed,
            DfuFileDownloadStatus = DownloadStatus.Failed,
            FailedToStartStatus = DfuFailedToStartEvents.FailedToDownloadDfuFile
        });
    }

    private async Task<bool> DownloadFirmware()
    {
        // SetDfuFirmwareFile has already rejected an empty URL, so the null-forgiving operator
        // holds on this path.
        string remotePath = firmwareInfo.Url!;

        // Takes the text after the last slash, for example ".../fw/lens_2.1.zip" gives
        // "lens_2.1.zip".
        string dfuFileName = Path.GetFileName(remotePath); // Extracts the file name from the URL

        string filePath = Path.Combine(constantsOptions.DfuProgramDataPath, dfuFileName);

        // An existing file with the same name in the program data folder is reused without
        // downloading, except when it is named dfu.zip; that file is always downloaded again.
        if (fileSystem.FileExists(filePath) && dfuFileName != "dfu.zip")
        {
            UpdateAndPublishStatus(status with
            {
                DfuFileDownloadStatus = DownloadStatus.NotNeeded
            });
            dfuFile = filePath;
            return true;
        }

        try
        {
            UpdateAndPublishStatus(status with
            {
                DfuFileDownloadStatus = DownloadStatus.InProcess,
            });

            webFileDownloader.Started += ReportStarted;
            webFileDownloader.ProgressChanged += ReportProgress;
            webFileDownloader.Canceled += ReportCanceled;
            webFileDownloader.Succeeded += ReportSucceeded;
            webFileDownloader.Failed += ReportFailed;
            
            // The outcome arrives through the events attached above rather than through a return
            // value.
            await webFileDownloader.DownloadAsync(remotePath, constantsOptions.DfuProgramDataPath, cancellation.Token);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to download firmware file");
            // An exception during the download is published as a failed start with
            // DownloadStatus.Failed, and the method returns false.
            UpdateAndPublishStatus(status with
            {
                ScheduleStatus = DfuStatus.Failed,
                DfuFileDownloadStatus = DownloadStatus.Failed,
                FailedToStartStatus = DfuFailedToStartEvents.FailedToDownloadDfuFile
            });

            return false;
        }
        finally
        {
            webFileDownloader.Started -= ReportStarted;
            webFileDownloader.ProgressChanged -= ReportProgress;
            webFileDownloader.Canceled -= ReportCanceled;
            webFileDownloader.Succeeded -= ReportSucceeded;
            webFileDownloader.Failed -= ReportFailed;
        }

        // SetDfuFirmwareFile discards this value; ExecuteDfuRequest decides from whether dfuFile
        // was set.
        return !canceled;
    }
    #endregion

    private string? GetExecutorPath(DeviceData deviceData)
    {
        var executorFileForDevice = dfuSupportedDevicesHelper.QueryDfuExecutorFileNameForDevice(deviceData);
        return GetBundledExecutorPath(executorFileForDevice);
    }

    private string? GetStuckDfuExecutorPath(DeviceData deviceData)
    {
        var executorFileForDevice = dfuSupportedDevicesHelper.QueryDfuExecutorFileNameForStuckDfuDevice(deviceData);
        return GetBundledExecutorPath(executorFileForDevice);
    }

    /// <summary>
    /// Returns null for a null executor id, an empty or whitespace repository path, or a repository
    /// exception. Any of these makes ExecuteDfuRequest fall back to recovery mode or fail.
    /// </summary>
    private string? GetBundledExecutorPath(Executors.ExecutorData executorId)
    {
        if (executorId == null)
        {
            return null;
        }

        try
        {
            var executorPath = localDfuRepository.CheckGetBundledExecutor(executorId);
            return string.IsNullOrWhiteSpace(executorPath) ? null : executorPath;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get executor package path!");
        }

        return null;
    }

    #region Handle executor events

    private void OnExecutorProgressChanged(Guid dfuRequestId, string deviceSerialNumber, string progress)
    {
        // Events are filtered by both request id and serial number, so events carrying another
        // request's id or serial are dropped.
        if (dfuRequestId != dfuRequest.Id || deviceSerialNumber != deviceData.SerialNumber)
        {
            return;
        }

        // Progress is published without being stored in status, so later status updates do not
        // carry the progress string.
        subscription.Publish(status with { Progress = progress });
    }

    /// <summary>
    /// Only the request id is checked. The replug notice takes its request and device ids from the
    /// current status.
    /// </summary>
    private void OnExecutorReplugDeviceState(Guid dfuRequestId)
    {
        if (dfuRequestId != dfuRequest.Id)
        {
            return;
        }

        // Indicate that user should replug the device and require DFU again to fix the potential issue
        subscription.Publish(new DeviceRequestedToBeReplugged
        {
            RequestId = status.DfuRequestId,
            DeviceId = status.DeviceId
        });
    }

    #endregion

    private void UpdateAndPublishStatus(DfuStatusChanged newStatus)
    {
        // Assigning before publishing keeps status equal to the last published record, which every
        // later `with` copy starts from.
        status = newStatus;
        subscription.Publish(status);
    }
}
