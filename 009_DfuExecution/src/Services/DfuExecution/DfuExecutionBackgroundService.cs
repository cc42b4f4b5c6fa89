namespace LensControlService.DfuExecution
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using LensControlService.DfuExecution.Configuration;
    using LensControlService.DfuExecution.ServiceUpdate;
    using LensControlService.Events;
    using LensControlService.Interfaces;
    using LensControlService.Interfaces.ClientContext;
    using LensControlService.Interfaces.Configuration;
    using LensControlService.Interfaces.Database;
    using LensControlService.LensServiceApi.Messages;
    using LensControlService.Utilities;
    using LensControlService.Utilities.ConfigurationOptions;
    using LensControlService.Utilities.Device;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using DeviceAttached = LensControlService.Events.DeviceAttached;
    using DeviceDetached = LensControlService.Events.DeviceDetached;
    using DeviceUpdated = LensControlService.Events.DeviceUpdated;

    /// <summary>
    /// Handles DFU execution.
    /// </summary>
    public sealed class DfuExecutionBackgroundService : EventHandlingBackgroundService
    {
        /// <summary>
        /// Same key is used to read the settings in ReadAutomaticUpdateSettingsFromDatabase and to
        /// save them in SetAutomaticUpdateSettings, both under DfuProgramDataPath, so values saved
        /// before a restart are found again on startup.
        /// </summary>
        private const string DfuAutomaticUpdateSettingsFileName = "dfuAutomaticUpdateSettings";

        /// <summary>
        /// Call connected status.
        /// </summary>
        private const string CallConnectedStatus = "connected";

        /// <summary>
        /// The default instance is replaced in the constructor by the configured options value
        /// before any handler can use it.
        /// </summary>
        private readonly ConstantsOptions constantsOptions = new();
        /// <summary>
        /// Keyed by DFU request id; HandleCancelDfu cancels the source stored under the requested
        /// id when one is present.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> requestIdFirmwareDownloadCancellationTokenPairs = new();
        private readonly IFileSystem fileSystem;
        private readonly IObjectDatabase database;
        private readonly IFirmwareVersionGetter firmwareVersionGetter;
        private readonly IClientContextProvider clientContextProvider;
        private readonly IDeviceBlockingState deviceBlockingState;
        private readonly DfuOptions dfuOptions;
        /// <summary>
        /// Captured once at construction, whereas InitializeAsync, Shutdown and
        /// HandlePostponablePolicyUpdateAsync read clientContextProvider.IsRoom again on each call.
        /// </summary>
        private readonly bool isRoom;

        /// <summary>
        /// Set before the owned helpers are disposed, so a second Dispose call skips them while
        /// still reaching base.Dispose.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Created and owned by this service, which subscribes to its ExecuteDfuRequestedNow event
        /// and disposes it in Dispose.
        /// </summary>
        private readonly AutomaticFirmwareUpdater automaticFirmwareUpdater;
        private readonly DfuScheduler dfuScheduler;
        private readonly ISilentUpdateManager silentUpdateManager;
        private readonly TimeProvider timeProvider;

        /// <summary>
        /// A null timeProvider falls back to TimeProvider.System, and the same clock is handed to
        /// the AutomaticFirmwareUpdater so both use one time source.
        /// </summary>
        public DfuExecutionBackgroundService(
            ILogger<DfuExecutionBackgroundService> logger,
            ILoggerFactory loggerFactory,
            IOptions<ConstantsOptions> constantsOptions,
            IOptions<DfuOptions> dfuOptions,
            IOptions<AutomaticUpdateWindowOptions> updateWindowOptions,
            IConfiguration configuration,
            IBus eventBus,
            IServiceProvider serviceProvider,
            IObjectDatabase database,
            IFirmwareVersionGetter firmwareVersionGetter,
            ISoftwareComponentUpdater softwareComponentUpdater,
            ILensControlServiceUpdater lensControlServiceUpdater,
            IKeyValueDatabase kvDatabase,
            IClientContextProvider clientContextProvider,
            IFileSystem fileSystem,
            IDeviceBlockingState deviceBlockingState,
            ISilentUpdateManagerFactory silentUpdateManagerFactory,
            TimeProvider? timeProvider = null)
            : base(logger, nameof(DfuExecutionBackgroundService), eventBus)
        {
            this.logger = logger;
            this.constantsOptions = constantsOptions.Value;
            this.dfuOptions = dfuOptions.Value;
            this.fileSystem = fileSystem;
            this.database = database;
            this.firmwareVersionGetter = firmwareVersionGetter;
            this.clientContextProvider = clientContextProvider;
            this.deviceBlockingState = deviceBlockingState;
            this.timeProvider = timeProvider ?? TimeProvider.System;

            // The three Task-returning handlers (ScheduleDfuRequested,
            // PoliciesUpdatePostponeChanged, SystemBatteryStateChanged) are registered with
            // RegisterNonBlocking; every void handler uses RegisterBlocking.
            subscription
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
                .RegisterBlocking<DisplayManagerFirmwareUpdateStatus>(HandleDisplayFirmwareUpdateStatusChanged)
                .RegisterNonBlocking<ScheduleDfuRequested>(HandleDfuRequestEventAsync)
                .RegisterBlocking<PreparingForDfuFailed>(HandlePreparingForDfuFailedEvent)
                .RegisterBlocking<GetAvailableDeviceFirmwareRequested>(HandleGetAvailableDeviceFirmwareRequest)
                .RegisterBlocking<DfuCancellationRequested>(HandleCancelDfu)
                .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                .RegisterBlocking<DfuAutomaticUpdateSettingsChangeRequested>(HandleDfuAutomaticUpdateSettingsChangeRequested)
                .RegisterBlocking<RemoveAllDfuScheduleRequested>(HandleRemoveAllDfuSchedule)
                .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
                .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged)
                .RegisterBlocking<CloudAvailable>(HandleCloudAvailable)
                .RegisterBlocking<MachineHasResumedFromSleep>(HandleMachineResumedFromSleep)
                .RegisterBlocking<MtrOnboardingStatusChanged>(HandleMtrOnboardingStatusChanged)
                .RegisterNonBlocking<SystemBatteryStateChanged>(HandleSystemBatteryStateChanged);

            logger.LogDebug(
                "Initial delay: {DelayInSeconds} seconds (event-driven mode, no polling)",
                this.dfuOptions.SilentUpdateInitialDelayInSeconds);

            this.isRoom = clientContextProvider.IsRoom;
            this.automaticFirmwareUpdater = new AutomaticFirmwareUpdater(
                loggerFactory.CreateLogger<AutomaticFirmwareUpdater>(),
                firmwareVersionGetter,
                softwareComponentUpdater,
                lensControlServiceUpdater,
                kvDatabase,
                database,
                updateWindowOptions,
                deviceBlockingState,
                this.constantsOptions,
                this.timeProvider);

            // Requests deferred to the updater come back through this event and are handed to
            // DfuScheduler.ScheduleDfu in OnExecuteScheduledDfuRequest, completing the deferred
            // path started in HandleDfuRequestEventAsync.
            this.automaticFirmwareUpdater.ExecuteDfuRequestedNow += this.OnExecuteScheduledDfuRequest;

            // The scheduler receives the same subscription, and the stepped-upgrade events are
            // routed straight to its methods rather than through this class.
            this.dfuScheduler = new DfuScheduler(serviceProvider, subscription, this.constantsOptions);
            subscription
                .RegisterBlocking<FirmwareUpdateRequestChanged>(this.dfuScheduler.SetSteppedUpgrade)
                .RegisterBlocking<SteppedUpgradesTerminated>(this.dfuScheduler.EndSteppedUpgrade);
            // Built after the scheduler because the factory takes it; the manager then holds the
            // silent-update policies that most handlers below consult.
            this.silentUpdateManager = silentUpdateManagerFactory.Create(this.dfuScheduler, subscription);
        }

        /// <summary>
        /// Returns the silent update manager's own dictionary, so readers see its live battery
        /// state per device id.
        /// </summary>
        public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs => this.silentUpdateManager.DeviceIdDfuBatterySufficiencyPairs;

        /// <summary>
        /// Keys are upper-cased device ids on both write (HandlePoliciesUpdatePostponeChangedAsync)
        /// and read (HandleDfuRequestEventAsync), which makes the lookup case-insensitive.
        /// </summary>
        private ConcurrentDictionary<string, bool> DeviceIdIgnorePolicyDfuAndUseReleaseChannel { get; set; } = [];

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                if (disposing)
                {
                    this.automaticFirmwareUpdater?.Dispose();
                    this.dfuScheduler?.Dispose();
                    this.silentUpdateManager?.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
        {
            // Subscribed here and removed in Shutdown; an unblock triggers a retry of pending
            // silent updates.
            this.deviceBlockingState.OnBlockingStateUnblocked += this.OnBlockingStateUnblocked;
            // Stored settings are applied, including a TryFirmwareUpdateNow call, saved back and
            // republished before the updater is started for room systems below.
            this.ReadAutomaticUpdateSettingsFromDatabase();
            this.CleanMSIFiles();

            if (this.clientContextProvider.IsRoom)
            {
                // Only room contexts start the updater; Shutdown stops it under the same
                // condition.
                this.automaticFirmwareUpdater.Start(gracefulShutdownToken);
            }

            // Defer initial ActionCenter/SilentUpdate check to avoid blocking service startup.
            this.tasksTracker.Run(async () => await this.silentUpdateManager.PerformInitialCheckAsync(gracefulShutdownToken));

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            this.deviceBlockingState.OnBlockingStateUnblocked -= this.OnBlockingStateUnblocked;

            if (this.clientContextProvider.IsRoom)
            {
                // Shutdown is synchronous, so StopAsync is handed to tasksTracker instead of being
                // awaited here.
                this.tasksTracker.Run(() => this.automaticFirmwareUpdater.StopAsync());
            }
        }

        private async Task HandleSystemBatteryStateChanged(SystemBatteryStateChanged batteryState)
        {
            // Battery changes are only forwarded to the updater; silent-update battery state
            // arrives separately via DfuBatterySufficiencyChanged.
            this.automaticFirmwareUpdater.HandleBatteryStateChanged(batteryState);
        }

        /// <summary>
        /// Turns display manager progress into DfuStatusChanged events, sent through
        /// PublishDfuStatusChanged so silent-update bookkeeping also sees monitor updates started
        /// by HandleDfuRequestEventAsync.
        /// </summary>
        private void HandleDisplayFirmwareUpdateStatusChanged(DisplayManagerFirmwareUpdateStatus dfuStatus)
        {
            this.logger.LogInformation("[Device Update] [{DfustatusDeviceid}] Display firmware update status changed received. State: {DfustatusState}", dfuStatus.DeviceId, dfuStatus.State);
            try
            {
                var device = this.dfuScheduler.GetDevice(dfuStatus.DeviceId);
                if (device is null)
                {
                    // Device not found - might be detached already. No action needed.
                    return;
                }

                // Statuses for devices that are not monitors are logged and dropped without
                // publishing anything.
                if (!this.IsDeviceMonitor(device))
                {
                    this.logger.LogWarning("[Device Update] Device {DeviceId} is not monitor", dfuStatus.DeviceId);
                    return;
                }

                switch (dfuStatus.State)
                {
                    case DeviceDFUState.Started:
                        this.logger.LogInformation("[Device Update] Display manager firmware update started for device {DeviceId} - version {FirmwareVersion}", dfuStatus.DeviceId, dfuStatus.FirmwareVersion);
                        // Started maps to DfuRequested with the download already marked Downloaded
                        // and no firmware version.
                        this.PublishDfuStatusChanged(new DfuStatusChanged()
                        {
                            DfuRequestId = dfuStatus.Id,
                            DeviceId = dfuStatus.DeviceId,
                            ScheduleStatus = DfuStatus.DfuRequested,
                            DfuFileDownloadStatus = DownloadStatus.Downloaded
                        });
                        break;
                    case DeviceDFUState.Completed:
                        this.logger.LogInformation("[Device Update] Display manager firmware update completed for device {DeviceId} - version {FirmwareVersion}, success: {Success}", dfuStatus.DeviceId, dfuStatus.FirmwareVersion, dfuStatus.Success);
                        // The Success flag selects DfuSuccessful or DfuFailed, and the firmware
                        // version is carried so HandleDfuCompletion can record it.
                        this.PublishDfuStatusChanged(new DfuStatusChanged()
                        {
                            DfuRequestId = dfuStatus.Id,
                            DeviceId = dfuStatus.DeviceId,
                            ScheduleStatus = dfuStatus.Success ? DfuStatus.DfuSuccessful : DfuStatus.DfuFailed,
                            DfuFileDownloadStatus = DownloadStatus.Downloaded,
                            FirmwareVersion = dfuStatus.FirmwareVersion
                        });
                        break;
                    default:
                        this.logger.LogWarning("[Device Update] Unknown display manager firmware update type: {Type}", dfuStatus.State);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so it does not propagate out of the event
                // handler.
                this.logger.LogError(ex, "[Device Update] Error handling display firmware update status for device {DeviceId}", dfuStatus.DeviceId);
            }
        }

        private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
        {
            // Sufficiency is recorded on every change, including a drop to insufficient.
            this.silentUpdateManager.UpdateBatterySufficiency(changed.DeviceId, changed.Sufficient);

            // Only a change to sufficient can start a check, and only when at least one policy
            // still has SilentUpdatePending set.
            if (changed.Sufficient)
            {
                var policies = this.silentUpdateManager.GetPolicies();
                var hasPendingPolicies = policies.Any(p => p.Value.SilentUpdatePending);
                if (hasPendingPolicies)
                {
                    this.logger.LogInformation("Battery now sufficient for device {DeviceId} - checking for pending silent updates", changed.DeviceId);
                    this.CheckForPendingSilentUpdates();
                }
            }
        }

        private void CheckForPendingSilentUpdates()
        {
            // Runs as a tracked background task so the caller returns at once; shared by the
            // battery, unblock, cloud and resume triggers.
            this.tasksTracker.Run(this.silentUpdateManager.CheckForPendingUpdatesAsync);
        }

        private void OnBlockingStateUnblocked()
        {
            this.logger.LogDebug("Device blocking state cleared - check for pending silent updates");
            this.CheckForPendingSilentUpdates();
        }

        private void HandleCloudAvailable(CloudAvailable evt)
        {
            this.logger.LogDebug("Cloud became available - checking for pending silent updates");
            this.CheckForPendingSilentUpdates();
        }

        private void HandleMachineResumedFromSleep(MachineHasResumedFromSleep evt)
        {
            this.logger.LogDebug("Machine resumed from sleep - checking for pending silent updates");
            this.CheckForPendingSilentUpdates();
        }

        private void ReadAutomaticUpdateSettingsFromDatabase()
        {
            // The stored record goes straight into SetAutomaticUpdateSettings, which parses it,
            // applies it, saves the resulting values back and publishes them.
            var settings = this.database.Read<DfuAutomaticUpdateSettingsChangeRequested>(DfuAutomaticUpdateSettingsFileName, this.constantsOptions.DfuProgramDataPath);
            this.SetAutomaticUpdateSettings(settings);
        }

        private void CleanMSIFiles()
        {
            // Each .msi file is handled in its own try block, so one failing file does not stop
            // the rest from being checked.
            var files = this.fileSystem.GetFiles(this.constantsOptions.DfuProgramDataPath, "*.msi");
            foreach (var file in files)
            {
                try
                {
                    var fileVersionString = this.clientContextProvider.ProductVersion;
                    // The match is a substring test on the string GetFiles returns, so the product
                    // version appearing anywhere in it marks the file for deletion; other files
                    // are kept.
                    if (file.Contains(fileVersionString))
                    {
                        // If the file version matches the current client product version, delete it. The DFU was done already from that file version.
                        this.logger.LogInformation("File: {FilePath}, version matches current version ({FileVersion}). Deleting.", file, fileVersionString);
                        this.fileSystem.DeleteFile(file);
                        this.logger.LogInformation("Deleted file: {FilePath}", file);
                    }
                    else
                    {
                        // If the file version does not match the current client product version, do nothing.
                        this.logger.LogInformation("File: {FilePath}, version does not match current version ({FileVersion}). Skipping.", file, fileVersionString);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "Failed to process file: {FilePath}", file);
                }
            }
        }

        private void HandleCancelDfu(DfuCancellationRequested obj)
        {
            // A registered download token is cancelled first, if present; the scheduler is told to
            // cancel in every case, even when no token exists.
            if (this.requestIdFirmwareDownloadCancellationTokenPairs.TryGetValue(obj.DfuRequestId, out var cancellationTokenSource))
            {
                cancellationTokenSource.Cancel();
            }

            this.dfuScheduler.CancelDfu(obj.DfuRequestId);
        }

        public void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            // Each enumerated device takes the same path as an attach or update event.
            foreach (var device in devicesEnumerated.DevicesProperties)
            {
                this.AttachOrUpdateDevice(device);
            }
        }

        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            var deviceId = deviceDetached.Properties.DeviceId;
            // Removed from the scheduler first, so later GetDevice calls for this id return null
            // until it reattaches.
            this.dfuScheduler.RemoveDevice(deviceId);

            // Update policy tracking for detached device - ready for retry.
            if (this.silentUpdateManager.GetPolicies().TryGetValue(deviceId, out var policyInfo) && policyInfo.AttemptCount < 3)
            {
                // Any policy with fewer than three attempts, including zero, is flagged pending
                // here; at three or more it is left alone, which is how the AttemptCount = 3 set
                // in HandleDfuRequestEventAsync stops further retries.
                this.logger.LogInformation("Device {DeviceId} with pending update disconnected - will retry on reconnect", deviceId);
                policyInfo.SilentUpdatePending = true;
            }
        }

        public void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
        {
            this.AttachOrUpdateDevice(deviceAttached.Properties);
        }

        public void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
        {
            this.AttachOrUpdateDevice(deviceUpdated.Properties);
        }

        /// <summary>
        /// Third-party devices return before reaching the scheduler, the updater or the retry
        /// check; for others the scheduler learns of the device before the retry check runs.
        /// </summary>
        private void AttachOrUpdateDevice(DeviceData deviceData)
        {
            if (deviceData.IsThirdPartyDevice)
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogInformation("[Device Update] {DeviceId}/{ProductName} is incapable of dfu, skipping scheduling of DFU.", deviceData.DeviceId, deviceData.ProductName);
                }

                return;
            }

            // Adding to the scheduler is what later lets GetDevice find the device when a DFU
            // request or policy update arrives.
            this.dfuScheduler.AddDevice(deviceData);
            this.automaticFirmwareUpdater.AddOrUpdateDeviceFirmwareVersion(deviceData.DeviceId, deviceData);

            // Check pending silent policies / retry limit for this reconnected device.
            this.CheckForInterruptedSilentUpdates(deviceData);
        }

        /// <summary>
        /// Checks if the reconnected device has an interrupted silent update that should be retried.
        /// </summary>
        private void CheckForInterruptedSilentUpdates(DeviceData deviceData)
        {
            // DeviceId is tried before LensDeviceId; an empty or null identifier is skipped rather
            // than looked up.
            SilentUpdatePolicyInfo? policyInfo = null;
            string foundPolicyKey = string.Empty;
            string foundPolicyIdentifierType = string.Empty;
            var policies = this.silentUpdateManager.GetPolicies();

            // Try to find policy by DeviceId first.
            if (!string.IsNullOrEmpty(deviceData.DeviceId) &&
                policies.TryGetValue(deviceData.DeviceId, out policyInfo))
            {
                foundPolicyKey = deviceData.DeviceId;
                foundPolicyIdentifierType = "DeviceId";
            }
            else if (!string.IsNullOrEmpty(deviceData.LensDeviceId) &&
                policies.TryGetValue(deviceData.LensDeviceId, out policyInfo))
            {
                foundPolicyKey = deviceData.LensDeviceId;
                foundPolicyIdentifierType = "LensDeviceId";
            }

            // Only 1 or 2 previous attempts mark a retry: 0 means never attempted and 3 is the
            // limit. For example, AttemptCount 2 sets SilentUpdatePending, while 3 leaves the
            // policy untouched.
            if (policyInfo != null && !string.IsNullOrEmpty(foundPolicyKey) && policyInfo.AttemptCount > 0 && policyInfo.AttemptCount < 3)
            {
                policyInfo.SilentUpdatePending = true;
                this.logger.LogInformation("Detected reconnected device {DeviceIdTypeUsedInPolicySilentUpdate}: {DeviceIdUsedInPolicySilentUpdate} with previous update attempts ({AttemptCount}/{MaxAttempts}) - marking for retry", foundPolicyIdentifierType, foundPolicyKey, policyInfo.AttemptCount, 3);
            }
        }

        /// <summary>
        /// Applies the request, logging any exception, then always saves and publishes the
        /// updater's current values rather than the input, so an unparsable request re-saves and
        /// republishes the previous settings.
        /// </summary>
        private void SetAutomaticUpdateSettings(DfuAutomaticUpdateSettingsChangeRequested settings)
        {
            try
            {
                this.TryUpdateAutomaticUpdateSettingsAndUpdateNow(settings);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Automatic update settings failed");
            }

            // Times are written with TimeSpan.ToString and read back by TimeSpan.TryParse in
            // TryUpdateAutomaticUpdateSettingsAndUpdateNow on the next load.
            this.database.Save(
                new DfuAutomaticUpdateSettingsChangeRequested()
                {
                    StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                    EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                    CheckInterval = this.automaticFirmwareUpdater.CheckInterval.ToString(),
                    DisableMTRUpdate = this.automaticFirmwareUpdater.DisableUpdate,
                },
                DfuAutomaticUpdateSettingsFileName,
                this.constantsOptions.DfuProgramDataPath);

            // Published for every settings change, on room and non-room systems alike.
            this.subscription.Publish(new DfuAutomaticUpdateSettingsChanged()
            {
                StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                CheckInterval = this.automaticFirmwareUpdater.CheckInterval.ToString(),
                DisableMTRUpdate = this.automaticFirmwareUpdater.DisableUpdate,
            });

            ////For the MTR Panels, ApplicationSettings Event will not publish until the LPU is activated
            if (this.isRoom)
            {
                // Uses the isRoom value captured at construction; non-room systems never receive
                // this event from here.
                this.subscription.Publish(new ApplicationSettingsUpdated()
                {
                    StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                    EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                    CheckInterval = this.automaticFirmwareUpdater.CheckInterval.ToString(),
                    DisableSoftwareUpdate = this.automaticFirmwareUpdater.DisableUpdate,
                });
            }
        }

        /// <summary>
        /// Both times are parsed before any assignment, so a failed parse leaves all four updater
        /// settings unchanged. For example, "02:00" parses to two hours, while "abc" logs an error
        /// and returns.
        /// </summary>
        private void TryUpdateAutomaticUpdateSettingsAndUpdateNow(DfuAutomaticUpdateSettingsChangeRequested settings)
        {
            if (!TimeSpan.TryParse(settings.StartTime, out var startTime))
            {
                this.logger.LogError("Error parsing StartTime, value: {StartTime}", settings.StartTime);
                return;
            }

            if (!TimeSpan.TryParse(settings.EndTime, out var endTime))
            {
                this.logger.LogError("Error parsing EndTime, value: {EndTime}", settings.EndTime);
                return;
            }

            // Not guarded like the two times; an exception here reaches the catch in
            // SetAutomaticUpdateSettings before any updater property is changed.
            var checkInterval = DfuExecutionHelperMethods.ConvertSecondsToTime(settings.CheckInterval);

            // The DisableMTRUpdate value is copied unchanged into the updater's DisableUpdate
            // below.
            var dfuEnabled = settings.DisableMTRUpdate;

            this.automaticFirmwareUpdater.StartTime = startTime;
            this.automaticFirmwareUpdater.EndTime = endTime;
            this.automaticFirmwareUpdater.DisableUpdate = dfuEnabled;
            this.automaticFirmwareUpdater.CheckInterval = checkInterval;
            // Called only after all four settings are assigned, so the immediate attempt sees the
            // new window.
            this.automaticFirmwareUpdater.TryFirmwareUpdateNow();
        }

        private void HandleDfuAutomaticUpdateSettingsChangeRequested(DfuAutomaticUpdateSettingsChangeRequested changeRequest)
        {
            this.SetAutomaticUpdateSettings(changeRequest);
        }

        public void HandlePreparingForDfuFailedEvent(PreparingForDfuFailed dfuRequest)
        {
            // Only the device id is passed on; the scheduler updates that device's status.
            this.dfuScheduler.PreparingForDfuFailedStatusUpdate(dfuRequest.DeviceId);
        }

        /// <summary>
        /// Gates run in a fixed order and each early return ends the request. Only a missing device
        /// or low battery publishes a failed status; the other exits return quietly.
        /// </summary>
        public async Task HandleDfuRequestEventAsync(ScheduleDfuRequested dfuRequest)
        {
            // Software component ids are left to another service, with no status published here.
            if (ApplicationInfoProvider.IsSoftwareComponent(dfuRequest.DeviceId))
            {
                this.logger.LogDebug("Skipping DFU request for software component {DeviceId} - handled by LensDesktopSoftwareUpdateBackgroundService", dfuRequest.DeviceId);
                return;
            }

            var deviceData = this.dfuScheduler.GetDevice(dfuRequest.DeviceId);
            if (!this.CheckDeviceExists(dfuRequest, deviceData))
            {
                return;
            }

            // Returns false and publishes a LowBattery failure when the manager reports too little
            // battery.
            if (!await this.CheckHasEnoughBatteryAsync(dfuRequest, deviceData))
            {
                return;
            }

            var ignorePolicyImplicit = false;
            // PID membership alone only sets the flag; the skip below also needs the stored
            // ignore-policy value for this device.
            if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(deviceData?.Pid))
            {
                ignorePolicyImplicit = true;
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("[Device Update] Device {DeviceId} with PID {Pid} should ignore implicit policy.", deviceData?.DeviceId, deviceData?.Pid);
                }
            }

            // Skipped only when the stored flag for the upper-cased device id is true and the PID
            // is in the implicit-ignore list; a device with no stored entry never skips here.
            if (this.DeviceIdIgnorePolicyDfuAndUseReleaseChannel.TryGetValue(dfuRequest.DeviceId.ToUpperInvariant(), out var ignorePolicy) && ignorePolicy && ignorePolicyImplicit)
            {
                ////Do nothing, in the interim, we are currently not relaying on the backend to publish a signal for the Migration Device.
                ////Hence, it will fetch/use the latest firmware from all the known regional update channel offerings for this Migration device.
                return;
            }

            // A language change bypasses the already-installed version check, so the same version
            // can be reinstalled with a new language.
            if (!string.IsNullOrWhiteSpace(dfuRequest.LanguageId))
            {
                ////if the device needs to be updated because of languageId change
                this.logger.LogInformation("[Device Update] Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}", deviceData?.DeviceId, dfuRequest.FirmwareVersion, dfuRequest.LanguageId);
            }
            else if (!String.IsNullOrEmpty(dfuRequest.FirmwareVersion) && !String.IsNullOrEmpty(deviceData?.FirmwareVersion))
            {
                ////if the device needs to be updated check if the device already runs on the target version. If so, the update process will be cancelled.
                if (this.silentUpdateManager.IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, dfuRequest.FirmwareVersion))
                {
                    this.logger.LogInformation(
                        "[Device Update] Skipping DFU for device {DeviceId} - already on version {CurrentVersion} (target: {TargetVersion})",
                        deviceData?.DeviceId,
                        deviceData.FirmwareVersion,
                        dfuRequest.FirmwareVersion);

                    if (dfuRequest.SilentUpdate && this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out var policyInfo) && policyInfo is not null)
                    {
                        // Clears the pending flag and raises the attempt count to the limit, so
                        // the attach and detach retry checks, which require fewer than three
                        // attempts, will not revive this policy.
                        policyInfo.SilentUpdatePending = false;
                        policyInfo.AttemptCount = 3; // could be marked for retry on device attach if attempt count remains 0.
                    }
                    return;
                }
            }

            if (dfuRequest.PolicyRequested)
            {
                // A found policy overrides the request: SilentUpdate becomes
                // AllowUpdatePostponeTimes == 0. For example, AllowUpdatePostponeTimes 2 with
                // SilentUpdate true rewrites the request to SilentUpdate false. The policy is
                // looked up by DeviceId, then LensDeviceId.
                var policyAllowsDeferring = false;
                int policyAllowUpdatePostponeTimes = -1;
                if (this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out SilentUpdatePolicyInfo? policyInfo) ||
                    (!string.IsNullOrEmpty(deviceData?.LensDeviceId) && this.silentUpdateManager.TryGetPolicy(deviceData.LensDeviceId, out policyInfo)))
                {
                    policyAllowUpdatePostponeTimes = policyInfo!.AllowUpdatePostponeTimes;
                    policyAllowsDeferring = policyAllowUpdatePostponeTimes == 0;

                    if (dfuRequest.SilentUpdate != policyAllowsDeferring)
                    {
                        this.logger.LogWarning(
                            "[Device Update] Policy consistency issue detected for device {DeviceId}: Request SilentUpdate={RequestSilent} but policy has AllowPostponeTimes={AllowUpdatePostponeTimes} (SilentUpdate should be {PolicySilent})",
                            dfuRequest.DeviceId, dfuRequest.SilentUpdate, policyAllowUpdatePostponeTimes, policyAllowsDeferring);
                        // The with-expression makes a new record and rebinds the local, so every
                        // later step uses the corrected SilentUpdate value.
                        dfuRequest = dfuRequest with { SilentUpdate = policyAllowsDeferring };
                    }
                }
                else
                {
                    if (dfuRequest.SilentUpdate)
                    {
                        this.logger.LogWarning("Request marked as policy-requested silent update for device {DeviceId}, but no matching policy found", dfuRequest.DeviceId);
                    }
                }
            }

            // Only get the policy for silent updates.
            SilentUpdatePolicyInfo? immediateSilentUpdatePolicy = null;
            if (dfuRequest.SilentUpdate)
            {
                // Unlike the consistency check above, this lookup uses DeviceId only, so a policy
                // stored under LensDeviceId gets no LastAttempt here.
                this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out immediateSilentUpdatePolicy);
            }

            // execute now if needed or schedule it
            if (dfuRequest.IsTimeToExecuteDfu)
            {
                // Check Action Center / call blocking state before executing scheduled DFU
                var blockingReason = await this.deviceBlockingState.GetBlockingReasonAsync(includeCallConnectedState: true);
                // A blocked system returns without publishing a status; silent requests get their
                // policy marked blocked, and OnBlockingStateUnblocked later runs
                // CheckForPendingSilentUpdates.
                if (blockingReason != null)
                {
                    this.logger.LogInformation("System is blocked ({BlockingReason}). Postponing DFU for device {DeviceId}", blockingReason, dfuRequest.DeviceId);

                    // Mark policy as having a block preventing execution
                    if (dfuRequest.SilentUpdate)
                    {
                        this.silentUpdateManager.MarkPolicyAsBlocked(dfuRequest.DeviceId, blockingReason);
                    }

                    return; // Don't execute now, wait for unblock event
                }

                // LastAttempt is recorded only once the blocking check has passed and execution is
                // about to happen.
                if (immediateSilentUpdatePolicy is not null)
                {
                    // record the attempt time for immediate execution
                    immediateSilentUpdatePolicy.LastAttempt = DateTime.UtcNow;
                }

                // CheckDeviceExists already returned for null, so deviceData is set here; monitors
                // go to the display manager and report back through
                // HandleDisplayFirmwareUpdateStatusChanged.
                if (this.IsDeviceMonitor(deviceData!))
                {
                    this.logger.LogWarning("[Device Update] Device {DeviceId} is a monitor and support DFU through display manager.", dfuRequest.DeviceId);
                    this.subscription.Publish(new DisplayFirmwareUpdateExecutionRequested
                    {
                        DeviceId = deviceData?.DeviceId ?? string.Empty,
                    });
                    return;
                }

                // Non-monitor devices that are due now go straight to the scheduler.
                this.dfuScheduler.ScheduleDfu(dfuRequest);
            }
            else
            {
                // else schedule it in automatic firmware updater for execution at desired time.
                if (deviceData is not null)
                {
                    // Not due yet, so the request is deferred to the updater, which hands it back
                    // through ExecuteDfuRequestedNow.
                    this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
                }
            }
        }

        private async Task<bool> CheckHasEnoughBatteryAsync(ScheduleDfuRequested dfuRequest, DeviceData? deviceData)
        {
            // A null device is also reported as low battery, though HandleDfuRequestEventAsync has
            // already returned for null through CheckDeviceExists.
            if (deviceData is null || !await this.silentUpdateManager.HasEnoughBatteryAsync(deviceData.DeviceId))
            {
                this.logger.LogWarning("[Device Update] [{DeviceId}] Device don't have enough battery", dfuRequest.DeviceId);
                this.PublishDfuStatusChanged(new DfuStatusChanged()
                {
                    DfuRequestId = dfuRequest.Id,
                    DeviceId = dfuRequest.DeviceId,
                    ScheduleStatus = DfuStatus.DfuFailed,
                    FailedToStartStatus = DfuFailedToStartEvents.LowBattery,
                    DfuFileDownloadStatus = DownloadStatus.Failed,
                });
                return false;
            }

            return true;
        }

        private bool CheckDeviceExists(ScheduleDfuRequested dfuRequest, DeviceData? deviceData)
        {
            if (deviceData is null)
            {
                this.logger.LogWarning("[Device Update] [{DeviceId}] Device could not be found", dfuRequest.DeviceId);
                // Reported as ConfiguringDeviceFailed, with download marked Failed, through the
                // same bookkeeping path as other statuses.
                this.PublishDfuStatusChanged(new DfuStatusChanged()
                {
                    DfuRequestId = dfuRequest.Id,
                    DeviceId = dfuRequest.DeviceId,
                    ScheduleStatus = DfuStatus.DfuFailed,
                    FailedToStartStatus = DfuFailedToStartEvents.ConfiguringDeviceFailed,
                    DfuFileDownloadStatus = DownloadStatus.Failed,
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null yields false, so a missing device is never routed to the display manager.
        /// </summary>
        private bool IsDeviceMonitor(DeviceData? deviceData)
        {
            if (deviceData is null)
            {
                this.logger.LogWarning("[Device Update] Device data is null, cannot determine if it is a monitor");
                return false;
            }

            return deviceData.DeviceType == DeviceType.Monitor;
        }

        private void HandleGetAvailableDeviceFirmwareRequest(GetAvailableDeviceFirmwareRequested requestEvent)
        {
            // Only devices the scheduler currently knows can be listed; an unknown id is logged
            // and no response is published.
            var deviceData = this.dfuScheduler.GetDevice(requestEvent.Request.DeviceId);

            // Device might be offline, we may not have its ID in memory
            if (deviceData is null)
            {
                this.logger.LogWarning("[Device Update] Ignoring request to list all firmware for device. Device {DeviceId} not found!", requestEvent.Request.DeviceId);
                return;
            }

            // The lookup runs as a tracked task so this handler returns before the firmware list
            // arrives.
            this.tasksTracker.Add(this.HandleGetAvailableDeviceFirmwareRequestAsync(deviceData.LensProductId, deviceData.DeviceId));
        }

        private async Task HandleGetAvailableDeviceFirmwareRequestAsync(string lensProductId, string deviceId)
        {
            // The list is mapped to Firmware objects and sent with the newest version for the
            // requesting device id.
            var (firmwareList, newestFirmware) = await this.firmwareVersionGetter.GetAvailableFirmwareVersions(lensProductId);
            this.subscription.Publish(new GetAvailableDeviceFirmwareResponse()
            {
                Response = new AvailableDeviceFirmware()
                {
                    DeviceId = deviceId,
                    FirmwareList = firmwareList.Select(v => new Firmware(v)).ToList(),
                    NewestFirmwareVersion = newestFirmware,
                },
            });
        }

        /// <summary>
        /// Every DfuStatusChanged published by this class passes through here, so silent-update
        /// bookkeeping always runs before the event goes out.
        /// </summary>
        private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
        {
            // Handle silent update bookkeeping
            this.silentUpdateManager.HandleDfuCompletion(
                currentStatus.DeviceId,
                currentStatus.ScheduleStatus,
                currentStatus.FirmwareVersion,
                currentStatus.FailedToStartStatus);

            this.subscription?.Publish(currentStatus);
        }

        /// <summary>
        /// This method gets the scheduled dfu request from Automatic firmware Updater and passes it to Dfu Scheduler for processing.
        /// If no scheduled request is given, nothing is executed.
        /// </summary>
        private void OnExecuteScheduledDfuRequest(object? sender, ScheduleDfuEventArgs e)
        {
            // Null event data is ignored, so a deferred callback with nothing to run schedules
            // nothing.
            if (this.dfuScheduler != null && e.ScheduledDfuData != null)
            {
                this.logger.LogDebug("[Device Update] Executing scheduled dfu for device {DeviceId} now", e.ScheduledDfuData.DeviceId);
                this.dfuScheduler.ScheduleDfu(e.ScheduledDfuData);
            }
        }

        private void HandleRemoveAllDfuSchedule(RemoveAllDfuScheduleRequested removeDfuSchedule)
        {
            try
            {
                var deviceData = this.dfuScheduler.GetDevice(removeDfuSchedule.DeviceId);
                // The device may be null if it is no longer attached; it is passed to the updater
                // as is.
                this.automaticFirmwareUpdater.AddOrUpdateDfuDisabledStatusForDevice(removeDfuSchedule, deviceData);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[Device Update] Exception while processing disable dfu request for devices");
            }
        }

        internal async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged policyUpdate)
        {
            // Skip software components - they're handled by LensDesktopSoftwareUpdateBackgroundService
            if (ApplicationInfoProvider.IsSoftwareComponent(policyUpdate.DeviceId))
            {
                this.logger.LogDebug("Skipping firmware policy for software component {DeviceId} - handled by LensDesktopSoftwareUpdateBackgroundService", policyUpdate.DeviceId);
                return;
            }

            this.logger.LogDebug("Received firmware update policy for device {LensDeviceId}: AllowPostponeTimes={AllowUpdatePostponeTimes}, Version={Version}", policyUpdate.LensDeviceId, policyUpdate.AllowUpdatePostponeTimes, policyUpdate.Version);

            // Zero allowed postpones sends the policy to the silent update manager; any other
            // value, e.g. 3, takes the postponable path.
            bool postponeAllowed = policyUpdate.AllowUpdatePostponeTimes == 0;
            // The ignore flag is stored before branching, so both paths update it, under the
            // upper-cased key that HandleDfuRequestEventAsync reads.
            this.DeviceIdIgnorePolicyDfuAndUseReleaseChannel.AddOrUpdate(policyUpdate.DeviceId.ToUpperInvariant(), policyUpdate.IgnorePolicyDfuAndUseReleaseChannel, (key, oldValue) => policyUpdate.IgnorePolicyDfuAndUseReleaseChannel);

            if (postponeAllowed)
            {
                // Immediate silent update - delegate to SilentUpdateManager.
                await this.silentUpdateManager.HandlePolicyUpdateAsync(policyUpdate);
            }
            else
            {
                // Postponable update - publish event.
                await this.HandlePostponablePolicyUpdateAsync(policyUpdate);
            }
        }

        /// <summary>
        /// On room systems a known device gets a deferred, non-silent request with a new id and
        /// then continues to cleanup and publishing. An unknown id whose ApplicationDeviceId equals
        /// DeviceId, ignoring case, schedules a service update and returns without publishing.
        /// </summary>
        private async Task HandlePostponablePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate)
        {
            ////For Room system, if there was a regular postponable update and there is a pending inline DFU task in memory,
            ////we will delete that existing schedule in automatic firmware updater memory, and handle the regular postponable update.
            if (this.clientContextProvider.IsRoom)
            {
                var device = this.dfuScheduler.GetDevice(policyUpdate.DeviceId);
                if (device is not null)
                {
                    var scheduleRequested = new ScheduleDfuRequested()
                    {
                        Id = Guid.NewGuid(),
                        DeviceId = device.DeviceId,
                        FirmwareVersion = policyUpdate.Version,
                        IsTimeToExecuteDfu = false,
                        PolicyRequested = true,
                        SilentUpdate = false,
                    };

                    this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(scheduleRequested, device);
                    this.logger.LogDebug("Scheduled firmware update for device {DeviceId} to be executed during maintenance window for Room system", device.DeviceId);
                }
                else if (this.isRoom && !string.IsNullOrWhiteSpace(policyUpdate.ApplicationDeviceId) &&
                    string.Equals(policyUpdate.ApplicationDeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    this.logger.LogDebug("Scheduled application update ({version}) for MTR Device {DeviceId} to be executed during maintenance window for Room system", policyUpdate.Version, policyUpdate.DeviceId);
                    this.automaticFirmwareUpdater.ScheduleServiceForUpdate(policyUpdate);
                    return;
                }
            }

            this.logger.LogInformation("Received postponable update policy for device {DeviceId}/{LensDeviceId}: Version={Version}, AllowUpdatePostponeTimes={AllowUpdatePostponeTimes}", policyUpdate.DeviceId, policyUpdate.LensDeviceId, policyUpdate.Version, policyUpdate.AllowUpdatePostponeTimes);

            // Clean up any silent update policy for this device.
            this.silentUpdateManager.RemovePoliciesForDevice(policyUpdate.DeviceId, policyUpdate.LensDeviceId);
            var logicalDeviceInfo = this.dfuScheduler.GetDevice(policyUpdate.DeviceId);
            if (logicalDeviceInfo is not null)
            {
                this.silentUpdateManager.RemovePoliciesForDevice(logicalDeviceInfo.DeviceId, logicalDeviceInfo.LensDeviceId);
            }

            // Published for every postponable policy except the room application-update case that
            // returned above.
            this.subscription.Publish(new PostponableFirmwareUpdateAvailable
            {
                DeviceId = policyUpdate.DeviceId,
                LensDeviceId = policyUpdate.LensDeviceId,
                Version = policyUpdate.Version,
                AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes,
            });

            this.logger.LogDebug("Published postponable firmware update notification for device {DeviceId}/{LensDeviceId}", policyUpdate.DeviceId, policyUpdate.LensDeviceId);
            // Nothing is awaited above; this only completes the async method.
            await Task.CompletedTask;
        }

        private void HandleMtrOnboardingStatusChanged(MtrOnboardingStatusChanged statusChanged)
        {
            // Only the exact Online status counts as onboarded; every other status sets the flag
            // to false.
            this.automaticFirmwareUpdater.IsMtrOnboarded = statusChanged.Status == MtrOnboarding.MtrOnlineStatus_Online;
        }

        /// <summary>
        /// Returns the scheduler's device list; third-party devices are never in it because
        /// AttachOrUpdateDevice skips them.
        /// </summary>
        public IReadOnlyList<DeviceData> GetAllDevices() => this.dfuScheduler.GetAllDevices();
    }
}
