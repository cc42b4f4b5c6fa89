/*
 * Watches a program-data directory for DFU metadata JSON files and, for each accepted file,
 * publishes a WusFirmwareUpdateAvailable event for tracked devices whose hex-parsed PID matches
 * the metadata PID and whose firmware version compares lower. Device data arrives through bus
 * handlers for attach, update and enumeration events and is kept per device id. File events and
 * the one-time startup scan run as Task.Run work added to tasksTracker, so all three shared maps
 * are concurrent dictionaries. Repeated events for one path are dropped inside a deduplication
 * window, and repeated events for one device inside a cooldown. InitializeAsync creates the
 * directory, wires and enables the watcher, then runs the first-run scan.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Impersonation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.WUSDfuExecution;

public sealed class DfuMetadataWUSFilesWatcherBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Used both as the watcher filter and for the startup enumeration, so both see the same set of
    /// files.
    /// </summary>
    private const string MetadataFileFilter = "dfuMetadata*.json";
    private const string FirstDfuAfterInstallationDoneKey = "FirstDfuAfterInstallationDone";

    private readonly IFileSystem fileSystem;
    private readonly IFileSystemWatcher fileSystemWatcher;
    private readonly StandaloneDfuOptions standaloneDfuOptions;
    private readonly IKeyValueDatabase database;
    private readonly UiAppStarter notificationAppStarter;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Latest DeviceData per device id, overwritten on each attach, update or enumeration and never
    /// removed by this class, so devices seen earlier stay candidates for update events.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> deviceIdToDeviceData = new();
    /// <summary>
    /// Time of the last WusFirmwareUpdateAvailable published per device id, read and written only
    /// by the per-device cooldown check.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> deviceIdLastDfuDatePairs = new();
    /// <summary>
    /// Time each metadata file path was last accepted for handling, in UTC, used for the
    /// deduplication window.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> dateTimeDictionary = new();
    private readonly string observedPath;

    public DfuMetadataWUSFilesWatcherBackgroundService(
        ILogger<DfuMetadataWUSFilesWatcherBackgroundService> logger,
        IOptions<StandaloneDfuOptions> standaloneDfuOptions,
        IOptions<ConstantsOptions> constantsOptions,
        IBus eventBus,
        IFileSystemWatcher fileSystemWatcher,
        IFileSystem fileSystem,
        IKeyValueDatabase database,
        UiAppStarter notificationAppStarter,
        TimeProvider? timeProvider = null) : base(logger, nameof(DfuMetadataWUSFilesWatcherBackgroundService), eventBus)
    {
        this.fileSystemWatcher = fileSystemWatcher;
        this.fileSystem = fileSystem;
        this.standaloneDfuOptions = standaloneDfuOptions.Value;
        this.database = database;
        this.notificationAppStarter = notificationAppStarter;
        // Callers may supply a clock; otherwise the system clock is used for both the
        // deduplication window and the cooldown.
        this.timeProvider = timeProvider ?? TimeProvider.System;

        observedPath = constantsOptions.Value.DfuProgramDataPath;
        
        // All three handlers feed deviceIdToDeviceData, the only source of devices that metadata
        // is matched against.
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // The directory is created before the watcher gets its path, so both the watcher and the
        // startup enumeration have a directory to work on.
        fileSystem.CreateDirectory(observedPath);

        fileSystemWatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.FileName | NotifyFilters.LastWrite;
        fileSystemWatcher.Path = observedPath;
        // Created and Changed share one handler; a single write can raise both, and
        // ShouldMetadataFileBeHandled collapses them by path.
        fileSystemWatcher.Created += OnDfuMetadataFileEvent;
        fileSystemWatcher.Changed += OnDfuMetadataFileEvent;
        fileSystemWatcher.Error += OnError;
        
        fileSystemWatcher.Filter = MetadataFileFilter;
        // Handlers and filter are set before raising is enabled, so no event reaches a
        // half-configured watcher.
        fileSystemWatcher.EnableRaisingEvents = true;

        // The startup scan runs after the watcher is live; a file seen by both is filtered by the
        // per-path deduplication window.
        HandleWUSDfuMetadataAfterInstallation();
        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Detaches the same three handlers attached in InitializeAsync.
        fileSystemWatcher.Created -= OnDfuMetadataFileEvent;
        fileSystemWatcher.Changed -= OnDfuMetadataFileEvent;
        fileSystemWatcher.Error -= OnError;
    }

    private void HandleWUSDfuMetadataAfterInstallation()
    {
        var firstDfuAfterInstallationDone = database.Read(FirstDfuAfterInstallationDoneKey);
        
        // Any non-whitespace stored value means the scan already ran, so it is skipped on every
        // later start.
        if (!string.IsNullOrWhiteSpace(firstDfuAfterInstallationDone))
        {
            return;
        }
        
        // The flag is saved before any file is processed, so a scan that fails partway is not
        // retried on the next start.
        database.Save(FirstDfuAfterInstallationDoneKey, "true");
        
        if (standaloneDfuOptions.StartNotificationUIApp)
        {
            notificationAppStarter.TryStartNotificationApp();
        }

        // The file list is captured here, before the background task starts.
        var dfuMetadataFiles = fileSystem.EnumerateFiles(observedPath, MetadataFileFilter).ToList();

        tasksTracker.Add(Task.Run(async () =>
        {
            // Keyed by PID so that, when several files target one PID, only a single metadata
            // entry per PID triggers device checks.
            var metadataFilesContent = new Dictionary<int, WUSFirmwareFileMetadata>();

            foreach (var file in dfuMetadataFiles)
            {
                var metadataContent = await TryProcessMetadataFileAsync(file);
                if (metadataContent != null)
                    TryStoreNewestMetadataPerPid(metadataFilesContent, metadataContent);
            }

            foreach (var (_, metadataContent) in metadataFilesContent)
            {
                if (metadataContent != null)
                {
                    await TryTriggerDfuCheckForDevicesAsync(metadataContent);
                }
            }
        }));
    }
    
    /// <summary>
    /// Adds the metadata when its PID is new; otherwise the stored entry is replaced only when
    /// Compare returns -1, so with 1.2 stored and 1.3 incoming the 1.3 entry wins if Compare ranks
    /// 1.2 lower, and any other result keeps the entry seen first.
    /// </summary>
    private static void TryStoreNewestMetadataPerPid(Dictionary<int, WUSFirmwareFileMetadata> metadataFilesContent,
        WUSFirmwareFileMetadata metadataContent)
    {
        if (!metadataFilesContent.TryGetValue(metadataContent.Pid, out var existingMetadata))
        {
            metadataFilesContent[metadataContent.Pid] = metadataContent;
            return;
        }
        
        // The first variable holds the stored entry's version and the second the incoming one's;
        // null versions compare as empty strings.
        var newMetadataFirmwareFileVersion = existingMetadata.Version ?? "";
        var existingMetadataFirmwareFileVersion = metadataContent.Version ?? "";

        if (VersionsHelper.Compare(newMetadataFirmwareFileVersion, existingMetadataFirmwareFileVersion) == -1)
        {
            metadataFilesContent[metadataContent.Pid] = metadataContent;
        }
    }

    private void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        UpdateDeviceDataDictionary(deviceAttached.Properties);
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        UpdateDeviceDataDictionary(deviceUpdated.Properties); 
    }

    private void UpdateDeviceDataDictionary(DeviceData deviceData)
    {
        deviceIdToDeviceData[deviceData.DeviceId] = deviceData;
        logger.LogTrace("Tracked attached or updated device for WUS DFU: {DeviceId}", deviceData.DeviceId);
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        // Only attached devices not in DFU mode are tracked from an enumeration, while attach and
        // update events are stored unconditionally; devices filtered out here are not removed from
        // the map.
        var onlyAttachedAndNotInDfu = devicesEnumerated.DevicesProperties.Where(x => x is { Attached: true, DfuMode: false });
        
        foreach (var x in onlyAttachedAndNotInDfu)
        {
            UpdateDeviceDataDictionary(x);
        }
    }

    private void OnDfuMetadataFileEvent(object? sender, FileSystemEventArgs e)
    {
        logger.LogDebug("Dfu metadata file event {ChangeType}, name of the file: {EName}", e.ChangeType, e.Name);
        // The watcher callback only hands the path to a background task, so it returns at once.
        HandleWUSDfuMetadataFile(e.FullPath);
    }

    private void HandleWUSDfuMetadataFile(string path)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            var metadataContent = await TryProcessMetadataFileAsync(path);
            if (metadataContent != null)
            {
                await TryTriggerDfuCheckForDevicesAsync(metadataContent);
            }
        }));
    }

    /// <summary>
    /// Returns metadata only when the path passes deduplication, the file reads and parses, and it
    /// names a firmware file; null otherwise.
    /// </summary>
    private async Task<WUSFirmwareFileMetadata?> TryProcessMetadataFileAsync(string filePath)
    {
        if (!ShouldMetadataFileBeHandled(filePath))
            return null;

        var metadataContent = await TryReadMetadataFileContentAsync(filePath);
        if (metadataContent == null)
        {
            // Forgets the path's timestamp after a failed read, so a later event for the same
            // file, such as one after a lock is released, is not dropped by the deduplication
            // window.
            dateTimeDictionary.TryRemove(filePath, out _);
            return null;
        }

        // Metadata without a file name keeps its timestamp, so further events for that path stay
        // suppressed until the window passes.
        if (string.IsNullOrEmpty(metadataContent.FileName))
        {
            logger.LogWarning("WUS metadata has no firmware file name, skipping DFU metadata handling.");
            return null;
        }

        return metadataContent;
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        logger.LogError(e.GetException(), "Error during watching for dfu file metadata");
    }

    private async Task<WUSFirmwareFileMetadata?> TryReadMetadataFileContentAsync(string fullPath)
    {
        // The read is synchronous; its result is only wrapped in a completed task.
        var fileContentParsingSucceded = TryReadDfuMetadata(fullPath, out var metadataContent);

        if (!fileContentParsingSucceded)
            return null;
        
        return await Task.FromResult(metadataContent);
    }

    private bool TryReadDfuMetadata(string fullPath, out WUSFirmwareFileMetadata? metadataContent)
    {
        try
        {
            metadataContent = WUSMetadataFileHandler.ReadDfuMetadataFromFile(fileSystem, fullPath);
        }
        catch (IOException ioEx) when (ioEx.HResult == unchecked((int)0x80070020))
        {
            // 0x80070020 = ERROR_SHARING_VIOLATION
            logger.LogError("File is in use by other process");
            
            metadataContent = null;
            return false;
        }
        catch (Exception ex)
        {
            // Any other read or parse failure is logged with its exception and reported as false,
            // so no exception escapes to the background task.
            logger.LogError(ex, "Error reading dfu metadata");
            
            metadataContent = null;
            return false;
        }

        return true;
    }

    private async Task TryTriggerDfuCheckForDevicesAsync(WUSFirmwareFileMetadata metadataFile)
    {
        var devicesListForWUSDfu = await GetListOfDevicesForMetadata(metadataFile);
        
        // An empty list only logs; the loop below then does nothing.
        if (devicesListForWUSDfu.Count == 0)
        {
            logger.LogDebug("Ignoring WUS metadata file. No devices to update.");
        }

        foreach (var deviceAttached in devicesListForWUSDfu)
        {
            // Both callers pass metadata accepted by TryProcessMetadataFileAsync, so FileName is
            // non-empty here.
            var firmwareFilePath = ResolveFirmwareFilePath(metadataFile.FileName ?? string.Empty);
            TryTriggerDfuCheckAsync(deviceAttached, metadataFile, firmwareFilePath);
        }
    }

    /// <summary>
    /// Runs synchronously: applies the per-device cooldown, then publishes
    /// WusFirmwareUpdateAvailable on the bus instead of starting DFU itself.
    /// </summary>
    private void TryTriggerDfuCheckAsync(DeviceAttached deviceAttached, WUSFirmwareFileMetadata metadataFile, string firmwareFilePath)
    {
        var now = timeProvider.GetUtcNow();
        
        // A negative configured cooldown is clamped to zero, which still drops a second event at
        // the exact same instant because the check is inclusive.
        var perDeviceCooldown =
            TimeSpan.FromSeconds(Math.Max(standaloneDfuOptions.PerDeviceWusMetadataCooldownInSeconds, 0));
        if (!TryRecordWusFirmwareUpdateAvailableEvent(deviceAttached.Properties.DeviceId, now, perDeviceCooldown))
        {
            return;
        }
        
        subscription.Publish(new WusFirmwareUpdateAvailable
        {
            DeviceId = deviceAttached.Properties.DeviceId,
            FirmwareVersion = metadataFile.Version ?? string.Empty,
            FirmwareFilePath = firmwareFilePath
        });

        logger.LogInformation(
            "WUS metadata found update for device {DeviceId}, but WUSDfuExecution no longer starts DFU directly. Chosen metadata version: {MetadataVersion}, file: {MetadataFile}",
            deviceAttached.Properties.DeviceId,
            metadataFile.Version,
            metadataFile.FileName);
    }

    private bool TryRecordWusFirmwareUpdateAvailableEvent(
        string deviceId,
        DateTimeOffset now,
        TimeSpan perDeviceCooldown)
    {
        // TryUpdate succeeds only if the stored time is still the one read, and TryAdd only if no
        // entry appeared, so racing threads record a device once and the loser retries. With a
        // 60-second cooldown and a publish at t=0, a call at t=60 is refused (0+60 >= 60) and one
        // at t=61 stores 61 and returns true.
        while (true)
        {
            if (deviceIdLastDfuDatePairs.TryGetValue(deviceId, out var existingWusDfuLastStartDateInUtc))
            {
                if (existingWusDfuLastStartDateInUtc + perDeviceCooldown >= now)
                {
                    logger.LogDebug("Ignoring WUS metadataContent for {DeviceId} due to per-device cooldown",
                        deviceId);
                    return false;
                }

                if (!deviceIdLastDfuDatePairs.TryUpdate(deviceId, now, existingWusDfuLastStartDateInUtc))
                {
                    continue;
                }

                return true;
            }

            if (deviceIdLastDfuDatePairs.TryAdd(deviceId, now))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Empty or whitespace names give an empty path and no observed path returns the name as is;
    /// otherwise Path.Combine joins it to the directory, returning the name unchanged when it is
    /// already rooted.
    /// </summary>
    private string ResolveFirmwareFilePath(string firmwareFileName)
    {
        if (string.IsNullOrWhiteSpace(firmwareFileName))
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(observedPath))
        {
            return firmwareFileName;
        }

        return Path.Combine(observedPath, firmwareFileName);
    }

    private async Task<List<DeviceAttached>> GetListOfDevicesForMetadata(WUSFirmwareFileMetadata metadataFile)
    {
        var metadataFirmwareFileVersion = metadataFile.Version ?? "";
        var metadataFirmwarePid = metadataFile.Pid;
        
        // Completes synchronously; the device filter runs in memory over the tracked devices.
        return await Task.FromResult(GetDevicesListForWUSDfu(metadataFirmwarePid, metadataFirmwareFileVersion));
    }
    
    /// <summary>
    /// Uses the same retry loop as the cooldown. With a 5-second window and a path accepted at t=0,
    /// events at t=3 or t=5 are dropped and one at t=6 stores 6 and is handled; a negative
    /// configured window is clamped to zero.
    /// </summary>
    private bool ShouldMetadataFileBeHandled(string fullPath)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        
        var deduplicationWindowInSeconds = TimeSpan.FromSeconds(Math.Max(standaloneDfuOptions.MetadataPathDeduplicationWindowInSeconds, 0));

        while (true)
        {
            if (dateTimeDictionary.TryGetValue(fullPath, out var existingTimestamp))
            {
                if (now - existingTimestamp <= deduplicationWindowInSeconds)
                {
                    logger.LogDebug("Ignoring metadata file event for {FullPath} due to deduplication window", fullPath);
                    return false;
                }

                if (!dateTimeDictionary.TryUpdate(fullPath, now, existingTimestamp))
                {
                    continue;
                }

                return true;
            }

            if (dateTimeDictionary.TryAdd(fullPath, now))
            {
                return true;
            }
        }
    }
    
    private List<DeviceAttached> GetDevicesListForWUSDfu(int metadataFirmwarePid, string metadataFirmwareFileVersion)
    {
        return deviceIdToDeviceData.Values
            .Where(x =>
            {
                // Device PIDs are parsed as hex without a 0x prefix, so "1A" becomes 26; a null or
                // unparsable PID becomes -1 and matches only a metadata Pid of -1.
                var devicePidParsed = int.TryParse(x.Pid, NumberStyles.AllowHexSpecifier, null, out var devicePidParsedValue) ? devicePidParsedValue : -1;
                
                // A device qualifies when Compare returns -1 for its firmware version, with null
                // read as empty, against the metadata version.
                return devicePidParsed == metadataFirmwarePid &&
                       VersionsHelper.Compare(x.FirmwareVersion ?? "", metadataFirmwareFileVersion) == -1;
            })
            .Select(x => new DeviceAttached { Properties = x })
            .ToList();
    }
}
