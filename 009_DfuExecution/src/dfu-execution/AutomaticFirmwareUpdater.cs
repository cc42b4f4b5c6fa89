/*
 * Runs a periodic background loop that, inside a configured daily time window and while the device
 * is neither blocked nor on battery power, updates the service and software components and then
 * raises ExecuteDfuRequestedNow for each device whose firmware should change. Callers feed it
 * state from outside: device data and versions, DFU schedule requests, the service update policy,
 * battery changes and "update now" nudges. These land in the concurrent maps and fields that the
 * loop reads on its next pass. The firmware path is chosen by the onboarding status read from the
 * key-value database: onboarded systems act only on scheduled requests, while others compare every
 * recorded device against the newest stepped firmware. A device's version must be recorded with
 * AddOrUpdateDeviceFirmwareVersion before a schedule for it is accepted, and the token given to
 * Start must be cancelled or the object disposed before StopAsync can finish.
 */
#pragma warning disable SA1629 // Documentation text should end with a period.
#nullable enable

using System.Collections.Concurrent;
using LensControlService.DfuExecution.Configuration;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution
{
    public sealed class AutomaticFirmwareUpdater : IDisposable
    {
        private readonly ILogger<AutomaticFirmwareUpdater> logger;
        private readonly IFirmwareVersionGetter firmwareVersionGetter;
        private readonly ISoftwareComponentUpdater softwareComponentUpdater;
        private readonly ILensControlServiceUpdater lensControlServiceUpdater;
        private readonly IKeyValueDatabase database;
        private readonly IDeviceBlockingState deviceBlockingState;
        private readonly TimeProvider timeProvider;
        /// <summary>
        /// Maps each device id to its last reported firmware version. Every read and write locks on
        /// this dictionary itself, because a plain Dictionary is not thread-safe and both outside
        /// callers and the loop touch it.
        /// </summary>
        private readonly Dictionary<string, string> deviceFirmwareVersions = [];
        /// <summary>
        /// Its token bounds each wait between passes, so cancelling it through TryFirmwareUpdateNow
        /// ends the current wait early. After such a wake it is disposed and replaced with a new
        /// source linked to the Start token, because a cancelled source cannot be reused.
        /// </summary>
        private CancellationTokenSource breakWaitingForNextTry = new CancellationTokenSource();
        private bool disposed;
        /// <summary>
        /// The number of loop passes for which the service update check is skipped while a cloud
        /// policy may still arrive. It is read once from options.
        /// </summary>
        private readonly int automaticUpdatePolicyRetries;
        /// <summary>
        /// Counts the skipped passes. It is only ever incremented, so once it reaches the retry
        /// count the check goes ahead whether or not a policy has arrived.
        /// </summary>
        private int automaticUpdatePolicyWaitCounter;
        /// <summary>
        /// Null until ScheduleServiceForUpdate stores a policy; it is passed as is to the service
        /// updater.
        /// </summary>
        private LensControlService.Events.PoliciesUpdatePostponeChanged scheduledServicePolicy;
        /// <summary>
        /// Holds the last battery state seen. Repeated notifications with the same state are
        /// ignored, so the semaphore is taken or released only on a real change.
        /// </summary>
        private bool onBattery = false;

        public TimeSpan StartTime { get; set; }

        public TimeSpan EndTime { get; set; }

        public bool WindowEnabled { get; set; }

        public bool DisableUpdate { get; set; }

        /// <summary>
        /// Holds recurring requests (policy requested and rechecked every day), each mapped to the
        /// device's lens product id. Entries stay until they are removed, so every onboarded pass
        /// recomputes the newest firmware for them.
        /// </summary>
        public ConcurrentDictionary<LensControlService.Events.ScheduleDfuRequested, string> DfuRequestToLensProductIdMapping { get; private set; } = new ConcurrentDictionary<LensControlService.Events.ScheduleDfuRequested, string>();

        /// <summary>
        /// Holds one-shot requests for a specific version. Each is raised once on the next
        /// in-window onboarded pass and then removed.
        /// </summary>
        public ConcurrentDictionary<LensControlService.Events.ScheduleDfuRequested, string> FirmwareSpecificDfuToLensProductIdMapping { get; private set; } = new ConcurrentDictionary<LensControlService.Events.ScheduleDfuRequested, string>();

        /// <summary>
        /// Holds every device reported through AddOrUpdateDeviceFirmwareVersion; only the
        /// not-onboarded path reads it.
        /// </summary>
        public ConcurrentDictionary<string, LensControlService.Utilities.DeviceData> UntenantedDevicesDfuMap { get; private set; } = new ConcurrentDictionary<string, LensControlService.Utilities.DeviceData>();

        /// <summary>
        /// Maps each device id to the DfuDisabledForDevice flag from the last removal request. A
        /// true value makes the recurring path skip that device, and scheduling a new request
        /// resets the value to false.
        /// </summary>
        public ConcurrentDictionary<string, bool> DeviceDfuEnabledOrDisabledUpdateMap { get; private set; } = new ConcurrentDictionary<string, bool>();

        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Only an explicit false stops the wait for a cloud policy in ServiceUpdateRequired; null
        /// counts the same as onboarded there.
        /// </summary>
        public bool? IsMtrOnboarded { get; set; } = null;

        private Task periodicCheckTask = Task.CompletedTask;

        /// <summary>
        /// Raised once for each device that should be flashed now. Handlers run synchronously on
        /// the loop's thread, and if nothing is subscribed the request is dropped.
        /// </summary>
        public event EventHandler<ScheduleDfuEventArgs> ExecuteDfuRequestedNow;

        /// <summary>
        /// A gate with one slot. HandleBatteryStateChanged holds the slot while on battery, so the
        /// wait after each delay blocks until AC power gives it back.
        /// </summary>
        private readonly SemaphoreSlim systemOnBatterySemaphore = new(1, 1);

        /// <summary>
        /// Settings come from the window options and are parsed in order. If StartTime fails to
        /// parse, EndTime stays at zero, CheckInterval stays at 60 minutes, and WindowEnabled and
        /// DisableUpdate stay false, so Start will not launch the loop.
        /// </summary>
        public AutomaticFirmwareUpdater(ILogger<AutomaticFirmwareUpdater> logger,
                                        IFirmwareVersionGetter newestFirmwareVersionGetter,
                                        ISoftwareComponentUpdater softwareComponentUpdater,
                                        ILensControlServiceUpdater lensControlServiceUpdater,
                                        IKeyValueDatabase database,
                                        IObjectDatabase objectDatabase,
                                        IOptions<AutomaticUpdateWindowOptions> updateWindowOptions,
                                        IDeviceBlockingState deviceBlockingState,
                                        ConstantsOptions constantsOptions,
                                        TimeProvider? timeProvider = null)
        {
            this.firmwareVersionGetter = newestFirmwareVersionGetter;
            this.logger = logger;
            this.softwareComponentUpdater = softwareComponentUpdater;
            this.lensControlServiceUpdater = lensControlServiceUpdater;
            this.database = database;
            this.deviceBlockingState = deviceBlockingState;
            this.timeProvider = timeProvider ?? TimeProvider.System;

            automaticUpdatePolicyRetries = updateWindowOptions.Value.AutomaticUpdatePolicyRetries;

            try
            {
                this.StartTime = TimeSpan.Parse(updateWindowOptions.Value.StartTime);
                this.EndTime = TimeSpan.Parse(updateWindowOptions.Value.EndTime);
                this.CheckInterval = TimeSpan.Parse(updateWindowOptions.Value.CheckInterval);
                this.WindowEnabled = updateWindowOptions.Value.Enabled;
                this.DisableUpdate = updateWindowOptions.Value.DisableUpdate;
            }
            catch (FormatException e)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(e, "Invalid format for AutomaticFirmwareUpdater time window defaults. Window will not work unless those settings are properly overwritten from database.");
                }
            }
        }

        /// <summary>
        /// Stores both the version used when scheduling and the full device data used by the
        /// not-onboarded path. An existing entry for the same id is overwritten in both.
        /// </summary>
        public void AddOrUpdateDeviceFirmwareVersion(string deviceId, DeviceData deviceData)
        {
            lock (this.deviceFirmwareVersions)
            {
                this.deviceFirmwareVersions[deviceId] = deviceData.FirmwareVersion;
            }
            UntenantedDevicesDfuMap[deviceId] = deviceData;
        }

        /// <summary>
        /// Uses the local time of day, with both bounds included. When StartTime is after EndTime
        /// the window wraps midnight: with 22:00 to 04:00, both 23:30 and 03:00 are inside and
        /// 12:00 is outside. Equal bounds make a window of a single instant.
        /// </summary>
        private bool IsInTimeWindow()
        {
            TimeSpan deviceTime = timeProvider.GetLocalNow().TimeOfDay;
            if (StartTime <= EndTime)
            {
                return deviceTime >= StartTime && deviceTime <= EndTime;
            }

            return deviceTime >= StartTime || deviceTime <= EndTime;
        }

        /// <summary>
        /// Returns true if the service was updated.
        /// </summary>
        /// <returns>If we should skip waiting for the next try interval.</returns>
        private async Task<bool> ServiceUpdateRequired(CancellationToken cancellationToken)
        {
            if (this.DisableUpdate)
            {
                this.logger.LogInformation("Service update is disabled, skipping service update check.");
                return false;
            }

            // With retries set to 3 and no policy, the first three calls log attempts 1/3 to 3/3
            // and return false, and the fourth calls the updater with a null policy. If a policy
            // was stored earlier, the wait is skipped at once.
            if (IsMtrOnboarded != false &&
                scheduledServicePolicy == null &&
                automaticUpdatePolicyWaitCounter < automaticUpdatePolicyRetries)
            {
                automaticUpdatePolicyWaitCounter++;
                this.logger.LogInformation("Skipping check for latest-available service version while waiting for possible cloud policy while onboarded (attempt {counter}/{max})", automaticUpdatePolicyWaitCounter, automaticUpdatePolicyRetries);
                return false;
            }

            return await lensControlServiceUpdater.TryUpdateServiceAsync(scheduledServicePolicy, cancellationToken);
        }

        /// <summary>
        /// Runs until the token is cancelled or the object is disposed. The first pass checks
        /// immediately, and every later pass first waits CheckInterval, which TryFirmwareUpdateNow
        /// can cut short. Work is done only inside the window and when the device is not blocked,
        /// in this order: service, then components, then firmware.
        /// </summary>
        private async Task HandleAutomaticFirmwareUpdateAsync(CancellationToken cancellationToken)
        {
            bool firstLoop = true;
            while (!cancellationToken.IsCancellationRequested && !this.disposed)
            {
                try
                {
                    if (firstLoop)
                    {
                        firstLoop = false;
                    }
                    else 
                    {
                        await WaitUntilNextTryAsync(cancellationToken);
                    }

                    // The wait returns quietly rather than throwing when cancelled or disposed, so
                    // this check is what ends the loop in those cases.
                    if ((cancellationToken.IsCancellationRequested || disposed))
                    {
                        break;
                    }

                    bool deviceBlocking = await deviceBlockingState.IsBlockedAsync();

                    if (IsInTimeWindow() && !deviceBlocking)
                    {
                        // A true result ends this pass before components and firmware are touched,
                        // and the next pass still waits the full interval first.
                        if (await ServiceUpdateRequired(cancellationToken))
                        {
                            continue;
                        }

                        await softwareComponentUpdater.TryUpdateAllSoftwareComponentsAsync(cancellationToken);

                        // Onboarded systems act only on scheduled requests, handling the recurring
                        // ones before the version-specific ones.
                        if (IsMtrSystemOnboarded())
                        {
                            await TryUpdateFirmwareForScheduledDevicesAsync();
                            await TryUpdateScheduledFirmwareForPolicyRequestedDevicesAsync();
                            continue;
                        }

                        await TryDeviceFirmwareUpdateWhenNotOnboardedAsync();
                        continue;
                    }

                    // Outside the window, or while blocked, no work is done. The branch below only
                    // explains why at debug level, and a block that is not a call is not logged.
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        string warning = $"Checking again in {CheckInterval} minutes.";

                        if (!IsInTimeWindow())
                        {
                            this.logger.LogDebug("Updater is outside of the scheduled time window. " + warning);
                            continue;
                        }
                        
                        if (await deviceBlockingState.IsInCallAsync())
                        {
                            this.logger.LogDebug("There is an active call. Postponing updates. " + warning);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    this.logger.LogInformation("AutomaticFirmwareUpdater is disposed, stopping periodic check");
                    break;
                }
                catch (Exception e) when (cancellationToken.IsCancellationRequested || this.disposed)
                {
                    this.logger.LogDebug(e, "Automatic DFU loop cancelled during shutdown");
                    break;
                }
                catch (Exception e)
                {
                    this.logger.LogError(e, "Automatic DFU loop encountered unexpected error");
                }
            }
        }

        /// <summary>
        /// Walks every recorded device, skipping those without a usable lens product id, those
        /// still initializing and third-party devices. A DFU is raised when the newest stepped
        /// version differs in either direction from the device's version; an empty newest version
        /// means nothing is available. The request is built from scratch here, because no schedule
        /// exists for these devices.
        /// </summary>
        private async Task TryDeviceFirmwareUpdateWhenNotOnboardedAsync()
        {
            this.logger.LogInformation("MTR system is not onboarded. Checking if DFU is necessary for attached devices.");

            foreach (var device in UntenantedDevicesDfuMap.Values)
            {
                if (string.IsNullOrWhiteSpace(device.LensProductId) || device.LensProductId == "0")
                {
                    this.logger.LogDebug("Invalid LensProductId for {DeviceDeviceid}, skipping", device.DeviceId);
                    continue;
                }

                if (device.State == DeviceState.Initializing || device.IsThirdPartyDevice)
                {
                    this.logger.LogDebug("{DeviceDeviceid} is in invalid state or doesn't support DFU, skipping", device.DeviceId);
                    continue;
                }

                string deviceFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(device.FirmwareVersion);
                SteppedFirmwareInfo? newerFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(device.LensProductId, deviceFirmwareVersion);
                string availableFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(newerFirmwareInfo?.ProductSoftwareVersion);

                this.logger.LogDebug("Newest firmware for device {DeviceDeviceid} is {Newestversion} and current device firmware is {Devicefirmwareversion} ", device.DeviceId, availableFirmwareVersion, deviceFirmwareVersion);

                if (string.IsNullOrWhiteSpace(device.FirmwareVersion))
                {
                    this.logger.LogDebug("Current firmware version is not available for {DeviceDeviceid}, skipping", device.DeviceId);
                    continue;
                }

                if (VersionsHelper.Compare(availableFirmwareVersion, deviceFirmwareVersion) != 0 && !string.IsNullOrEmpty(availableFirmwareVersion))
                {
                    this.logger.LogDebug("DFU is necessary for {DeviceDeviceid}. Preparing DFU execution now", device.DeviceId);
                    ScheduleDfuRequested dfuSchedule = new()
                    {
                        Id = Guid.NewGuid(),
                        DfuType = DfuExecutionType.Scheduled,
                        DeviceId = device.DeviceId,
                        PolicyRequested = false,
                        RecheckEveryDay = false,
                        IsTimeToExecuteDfu = true,
                        FirmwareUrl = newerFirmwareInfo?.Url,
                        FirmwareVersion = newerFirmwareInfo?.ProductSoftwareVersion
                    };

                    this.ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(dfuSchedule));
                    continue;
                }

                this.logger.LogDebug("DFU to newest is not necessary for {DeviceDeviceid}. Skipping", device.DeviceId);
            }
        }

        /// <summary>
        /// Schedules next try after <see cref="CheckInterval"/>.
        /// When unable to schedule the next try due to dispose, cancellation, or reset of CancellationTokenSource,
        /// handles the exception and cancels input cancellation token if necessary.
        /// </summary>
        private async Task WaitUntilNextTryAsync(CancellationToken cancellationToken)
        {
            try
            {
                CancellationToken linkedToken;
                try
                {
                    // Reading Token from a disposed source throws, so in that case the wait falls
                    // back to the Start token and can still be cancelled at shutdown.
                    linkedToken = this.breakWaitingForNextTry?.Token ?? cancellationToken;
                }
                catch (ObjectDisposedException)
                {
                    linkedToken = cancellationToken;
                }

                // The delay runs on the injected TimeProvider, so tests can advance time without
                // real waiting.
                var delayTask = Task.Delay(CheckInterval, this.timeProvider, linkedToken);
                this.logger.LogDebug("Scheduled next automatic DFU check delay for {CheckInterval}", this.CheckInterval);
                await delayTask;

                // Hold here if the system is on battery until it's not
                await systemOnBatterySemaphore.WaitAsync(linkedToken);
                // The slot is given back at once; taking it only serves to block while
                // HandleBatteryStateChanged holds it.
                systemOnBatterySemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
                // This can safely be ignored
            }
            catch (TaskCanceledException)
            {
                // When the Start token is cancelled, the wait ends without replacing the source,
                // and the loop then sees the token and stops.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Prevent threading race conditions with Dispose
                if (!this.disposed)
                {
                    // Another possible reason for the cancellation is
                    // that the breakWaitingForNextTry was cancelled,
                    // so this part creates a new one which will be used in the next
                    // iteration of the while-loop in HandleAutomaticFirmwareUpdateAsync.
                    try
                    {
                        this.breakWaitingForNextTry?.Dispose();
                        this.breakWaitingForNextTry = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Either the dispose was called before the creation of the new instance, or it was called right after.
                        // In either case, it means that something is wrong with the destruction of the DFU service.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Re-evaluates every recurring request on each onboarded pass. The device's stored version
        /// and the product id go to the firmware getter, and if the newest stepped version differs,
        /// a copy of the request carrying the firmware URL and version is raised. The entry itself
        /// is kept, so the device is checked again on the next pass and is skipped once its stored
        /// version matches.
        /// </summary>
        private async Task TryUpdateFirmwareForScheduledDevicesAsync()
        {
            this.logger.LogInformation("Checking if Automatic firmware upgrade to newest is necessary for connected devices.");

            foreach (var (scheduleDfuRequested, lensProductId) in this.DfuRequestToLensProductIdMapping)
            {
                this.DeviceDfuEnabledOrDisabledUpdateMap.TryGetValue(scheduleDfuRequested.DeviceId, out bool isDfuEnabled);

                // The map holds the disabled flag, so true here means updates are off for this
                // device. A device that is missing from the map reads false and is checked.
                if (isDfuEnabled)
                {
                    this.logger.LogInformation("Software/Firmware update is disabled for device {ScheduledfurequestedDeviceid}. Skipping dfu check.", scheduleDfuRequested.DeviceId);
                    continue;
                }

                string storedFirmwareVersion;
                lock (this.deviceFirmwareVersions)
                {
                    // The version comes from deviceFirmwareVersions rather than from the request;
                    // TryScheduleDeviceForFirmwareUpdate accepts a request only once that entry
                    // exists.
                    storedFirmwareVersion = this.deviceFirmwareVersions[scheduleDfuRequested.DeviceId];
                }

                string deviceFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(storedFirmwareVersion);
                SteppedFirmwareInfo? newerFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(lensProductId, deviceFirmwareVersion);
                string? newerFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(newerFirmwareInfo?.ProductSoftwareVersion);
                this.logger.LogDebug("Newest firmware for device {ScheduledfurequestedDeviceid} is {Version} and current device firmware is {} ", scheduleDfuRequested.DeviceId, newerFirmwareInfo?.Version, storedFirmwareVersion);

                if (VersionsHelper.Compare(newerFirmwareVersion, deviceFirmwareVersion) != 0 && !string.IsNullOrEmpty(newerFirmwareVersion))
                {
                    this.logger.LogDebug("DFU is necessary for {ScheduledfurequestedDeviceid}", scheduleDfuRequested.DeviceId);

                    // The with expression makes a copy, so the key stored in the map is left
                    // unchanged and the next pass still finds it.
                    ScheduleDfuRequested requestedDfu = scheduleDfuRequested with
                    {
                        FirmwareUrl = newerFirmwareInfo?.Url,
                        FirmwareVersion = newerFirmwareInfo?.ProductSoftwareVersion,
                        IsTimeToExecuteDfu = true,
                        PolicyRequested = false
                    };

                    this.ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(requestedDfu));
                    continue;
                }

                this.logger.LogDebug("DFU to newest is not necessary for {ScheduledfurequestedDeviceid}. Skipping", scheduleDfuRequested.DeviceId);
            }
        }

        /// <summary>
        /// Raises each version-specific request once, as stored, changing only the execute and
        /// policy flags, and then removes it. No version check is made here, because one was made
        /// when the request was scheduled.
        /// </summary>
        private async Task TryUpdateScheduledFirmwareForPolicyRequestedDevicesAsync()
        {
            this.logger.LogInformation("Checking for version specific firmware upgrade or downgrade scheduled for connected devices now");

            foreach (var (scheduleDfuRequested, lensProductId) in FirmwareSpecificDfuToLensProductIdMapping)
            {
                this.logger.LogInformation("Scheduled DFU request for device {ScheduledfurequestedDeviceid} and LensProductId {Lensproductid} is found. Starting dfu execution now.", scheduleDfuRequested.DeviceId, lensProductId);

                ScheduleDfuRequested requestedDfu = scheduleDfuRequested with
                {
                    IsTimeToExecuteDfu = true,
                    PolicyRequested = false
                };

                this.ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(requestedDfu));
                // Removing during enumeration is allowed for ConcurrentDictionary. Because removal
                // comes after the event, a handler that throws leaves the entry in place for the
                // next pass.
                FirmwareSpecificDfuToLensProductIdMapping.TryRemove(scheduleDfuRequested, out _);
            }
        }

        /// <summary>
        /// The cancellation source is created before the window check, so TryFirmwareUpdateNow and
        /// Dispose always have a current one. When the window is disabled, no loop runs at all.
        /// </summary>
        public void Start(CancellationToken cancellationToken)
        {
            breakWaitingForNextTry = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            if (!WindowEnabled)
            {
                this.logger.LogInformation("Window for automatic updates disabled.");
                return;
            }

            this.periodicCheckTask = Task.Run(async () =>
            {
                this.logger.LogInformation("Starting periodic DFU check");
                await HandleAutomaticFirmwareUpdateAsync(cancellationToken);
                this.logger.LogInformation("Stopping periodic DFU check");
            });
        }

        /// <summary>
        /// Only awaits the loop and cancels nothing. It completes once the token given to Start is
        /// cancelled or Dispose is called, and at once if Start never launched the loop.
        /// </summary>
        public async Task StopAsync()
        {
            await periodicCheckTask;

            periodicCheckTask = Task.CompletedTask;
            this.logger.LogDebug("Stopped periodic DFU check");
        }

        /// <summary>
        /// Cancels the current wait so the next pass starts immediately, and WaitUntilNextTryAsync
        /// then replaces the source. If the loop is in the middle of a pass, the cancelled source
        /// makes its next wait end at once.
        /// </summary>
        public void TryFirmwareUpdateNow()
        {
            if (!this.disposed)
            {
                try
                {
                    this.breakWaitingForNextTry?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // A race condition with Dispose could've happened, ignore
                }
            }
        }

        /// <summary>
        /// Stored for the next in-window pass; storing a policy also ends the wait for one in
        /// ServiceUpdateRequired.
        /// </summary>
        public void ScheduleServiceForUpdate(PoliciesUpdatePostponeChanged serviceUpdate)
        {
            this.scheduledServicePolicy = serviceUpdate;
        }

        /// <summary>
        /// Accepts a request only after the device's version has been recorded. Earlier requests
        /// for the same device and product id are removed first, so this path leaves at most one
        /// pending schedule per device. If the target differs from the stored version, requests
        /// that are both policy requested and rechecked every day go to the recurring map and all
        /// others go to the version-specific map; an equal version schedules nothing.
        /// </summary>
        public void TryScheduleDeviceForFirmwareUpdate(ScheduleDfuRequested scheduleDfuRequested, DeviceData deviceData)
        {
            string deviceId = scheduleDfuRequested.DeviceId;
            string? storedFirmwareVersion;
            bool isVersionKnown;
            lock (this.deviceFirmwareVersions)
            {
                isVersionKnown = this.deviceFirmwareVersions.TryGetValue(deviceId, out storedFirmwareVersion);
            }

            if (!isVersionKnown || scheduleDfuRequested.FirmwareVersion?.Length == 0)
            {
                this.logger.LogDebug("TryScheduleDeviceForFirmwareUpdate: Firmware version is not available for device {ScheduledfurequestedDeviceid}. Skipping scheduling DFU.", deviceId);
                return;
            }

            RemovePreviousPolicyForDevice(deviceData);

            string deviceFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(storedFirmwareVersion);
            string targetFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(scheduleDfuRequested.FirmwareVersion);

            string targetedFirmwareVersion = targetFirmwareVersion;
            string currentDeviceFirmwareVersion = deviceFirmwareVersion;

            if (VersionsHelper.Compare(targetFirmwareVersion, deviceFirmwareVersion) != 0)
            {
                if (scheduleDfuRequested.RecheckEveryDay && scheduleDfuRequested.PolicyRequested)
                {
                    this.DfuRequestToLensProductIdMapping.TryAdd(scheduleDfuRequested, deviceData.LensProductId);
                }
                else
                {
                    this.FirmwareSpecificDfuToLensProductIdMapping.TryAdd(scheduleDfuRequested, deviceData.LensProductId);
                }
            }
            else
            {
                this.logger.LogDebug("Requested DFU version is {Targetedversion} for device {ScheduledfurequestedDeviceid}, which matches current firmware version {Devicefirmwareversion}. DFU will not be scheduled.", targetedFirmwareVersion, deviceId, currentDeviceFirmwareVersion);
            }
            // Runs even when nothing was scheduled, so every accepted request re-enables DFU for
            // the device.
            DeviceDfuEnabledOrDisabledUpdateMap[scheduleDfuRequested.DeviceId] = false;
        }

        /// <summary>
        /// Reads the status from the database on every call, so an onboarding change takes effect
        /// on the next pass. Any status other than AadJoined counts as not onboarded.
        /// </summary>
        private bool IsMtrSystemOnboarded()
        {
            var onboardingStatus = this.database.Read<MtrOnboarding>("OnboardingStatus");
            if (onboardingStatus == MtrOnboarding.AadJoined)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the flag for the device. Disabling DFU also removes the device's pending
        /// schedules, while enabling it leaves the maps unchanged.
        /// </summary>
        public void AddOrUpdateDfuDisabledStatusForDevice(RemoveAllDfuScheduleRequested removeDfuSchedule, DeviceData deviceData)
        {
            DeviceDfuEnabledOrDisabledUpdateMap[removeDfuSchedule.DeviceId] = removeDfuSchedule.DfuDisabledForDevice;

            if (removeDfuSchedule.DfuDisabledForDevice)
            {
                RemoveDfuSchedulesFromMappings(deviceData);
            }
        }

        /// <summary>
        /// Matches on lens product id only, so the schedules of every device that shares that
        /// product id are removed, not only this device's. Null device data removes nothing.
        /// </summary>
        private void RemoveDfuSchedulesFromMappings(DeviceData deviceData)
        {
            if (deviceData is null)
            {
                return;
            }

            string removedDevice;

            foreach (KeyValuePair<ScheduleDfuRequested, string> keyvalue in this.DfuRequestToLensProductIdMapping)
            {
                if (keyvalue.Value == deviceData.LensProductId)
                {
                    this.DfuRequestToLensProductIdMapping.TryRemove(keyvalue.Key, out removedDevice);
                }
            }

            foreach (KeyValuePair<ScheduleDfuRequested, string> keyvalue in this.FirmwareSpecificDfuToLensProductIdMapping)
            {
                if (keyvalue.Value == deviceData.LensProductId)
                {
                    this.FirmwareSpecificDfuToLensProductIdMapping.TryRemove(keyvalue.Key, out removedDevice);
                }
            }
        }

        /// <summary>
        /// Matches on both product id and device id, so only this device's earlier schedules are
        /// dropped.
        /// </summary>
        private void RemovePreviousPolicyForDevice(DeviceData deviceData)
        {
            if (deviceData is null)
            {
                return;
            }

            string removedDevice;

            foreach (KeyValuePair<ScheduleDfuRequested, string> keyValue in this.DfuRequestToLensProductIdMapping)
            {
                if (keyValue.Value == deviceData.LensProductId && keyValue.Key.DeviceId == deviceData.DeviceId)
                {
                    this.DfuRequestToLensProductIdMapping.TryRemove(keyValue.Key, out removedDevice);
                }
            }

            foreach (KeyValuePair<ScheduleDfuRequested, string> keyValue in this.FirmwareSpecificDfuToLensProductIdMapping)
            {
                if (keyValue.Value == deviceData.LensProductId && keyValue.Key.DeviceId == deviceData.DeviceId)
                {
                    this.FirmwareSpecificDfuToLensProductIdMapping.TryRemove(keyValue.Key, out removedDevice);
                }
            }
        }

        /// <summary>
        /// Taking the single slot while on battery makes the loop block after its next delay, and
        /// releasing the slot on AC power lets that wait continue. The onBattery check stops
        /// repeated reports from taking or releasing the slot twice.
        /// </summary>
        public void HandleBatteryStateChanged(SystemBatteryStateChanged batteryState)
        {
            if (onBattery == batteryState.OnBattery)
            {
                return;
            }

            onBattery = batteryState.OnBattery;
            if (onBattery)
            {
                this.logger.LogInformation("System is on battery power. Pausing automatic firmware update checks.");
                systemOnBatterySemaphore.Wait();
            }
            else
            {
                this.logger.LogInformation("System is on AC power. Resuming automatic firmware update checks.");
                try
                {
                    systemOnBatterySemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                    // This can safely be ignored
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Cancelling the source before disposing it wakes a loop that is waiting between passes,
        /// so the loop can see the disposed flag and stop. The task is disposed only once it has
        /// finished, because disposing a running task throws.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                if (this.periodicCheckTask is not null &&
                    (this.periodicCheckTask.IsCompleted || this.periodicCheckTask.IsCanceled || this.periodicCheckTask.IsFaulted))
                {
                    this.periodicCheckTask.Dispose();
                }

                this.breakWaitingForNextTry?.Cancel();
                this.breakWaitingForNextTry?.Dispose();

                this.systemOnBatterySemaphore?.Dispose();
            }

            this.disposed = true;
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
