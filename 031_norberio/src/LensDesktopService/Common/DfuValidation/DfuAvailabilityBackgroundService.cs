/*
 * Tracks attached devices and works out, per device, whether a firmware update (DFU) is available,
 * allowed or due, reacting to events on the bus. Attach, update and enumeration events store
 * device data in a concurrent dictionary and start a per-device worker. A per-device semaphore
 * serializes these workers, and each worker repeats the availability check until the stored data
 * stops changing. Each check collects warnings (executor support, battery, in-call, device status,
 * postpone policy), waits for a per-device policy signal unless cloud connectivity is disabled,
 * resolves a target firmware, publishes DeviceDFUStatusResponse, and may publish
 * ScheduleDfuRequested. Postpone bookkeeping lives in the postpone manager, which receives this
 * class's requirement check and scheduler as callbacks. UI client registration, application
 * registration and the end of device blocking all re-trigger checks.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using LensControlService.DfuExecution;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ClientRegistered = LensControlService.Events.ClientRegistered;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.DfuValidation;

/// <summary>
/// The handlers use subscription, tasksTracker, logger and gracefulShutdownToken, which this class
/// does not declare and which come from EventHandlingBackgroundService. Background work is added to
/// tasksTracker rather than left untracked.
/// </summary>
public sealed class DfuAvailabilityBackgroundService : EventHandlingBackgroundService
{
    private const string ServiceName = "DfuAvailabilityBackgroundService";
    /// <summary>
    /// Prefix of the label handed to the event awaiter while waiting for a device's policy; the
    /// device ID is appended, so a device "dev1" gets "Policy received dev1".
    /// </summary>
    private const string PolicyReceivedEventName = "Policy received";

    private readonly double postponeDfuInHours;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ITargetFirmwareResolver firmwareResolver;
    private readonly IDeviceBlockingState deviceBlockingState;

    /// <summary>
    /// Set when a recognized UI client registers and cleared when it unregisters. It is only read
    /// or written under ldRegistrationActions, so an attach cannot read it halfway through a
    /// registration.
    /// </summary>
    private bool ldRunning;
    /// <summary>
    /// Set when an application device registers under either recognized configuration flavor and
    /// never cleared here. It is passed to the firmware resolver on every check.
    /// </summary>
    private bool ld2ConnectedIot;

    /// <summary>
    /// Lock object for ldRunning and the overdue-postpone launches that depend on it.
    /// </summary>
    private readonly LDRegistrationLock ldRegistrationActions = new();

    /// <summary>
    /// Per-device flag that is true while CheckDfuAvailabilityAsync runs, so a second concurrent
    /// check for the same device returns early. It is tested and set under
    /// checkingForCurrentlyRunningVersionLock and reset in that method's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceIdCurrentlyRunningCheckForVersion = new(); // Dictionary<>: <deviceId, check running>
    /// <summary>
    /// Per-device policy gate. A worker adds an unset event the first time it runs for a device; a
    /// received policy sets it, or adds an already-set one. AwaitForPoliciesAsync waits on it
    /// before firmware is resolved.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManualResetEventSlim> deviceIdPolicyReceived = new(); // Dictionary<>: <deviceId, policy received>
    private readonly IDfuAvailabilityWarningsProcessor dfuAvailabilityWarningsProcessor;
    private readonly IPostponeDfuManager postponeManager;

    private readonly IOptions<DfuOptions> dfuOptions;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly bool cloudConnectivityDisabled;

    /// <summary>
    /// Devices that take part in checks, keyed by device ID. Only devices that pass the state
    /// filter in TryAddDeviceToNewerDfuCheck are added. Entries are removed on detach or when the
    /// device is found unsupported, and a missing entry stops workers and scheduling.
    /// </summary>
    private ConcurrentDictionary<string, DeviceData> DfuAvailabilityDevicesData { get; set; } = new();
    /// <summary>
    /// Latest battery sufficiency per device. CheckBatteryAsync polls until a key for the device
    /// exists here.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; set; } = new();
    /// <summary>
    /// Not stored in this class: each access returns the postpone manager's PostponeDataPairs.
    /// </summary>
    private ConcurrentDictionary<string, PostponeUpdateData> DeviceIdDfuPostponesDataPairs => postponeManager.PostponeDataPairs;

    /// <summary>
    /// One semaphore per device with a maximum count of 1. Holding it means a check worker is
    /// running for that device; IsDfuCheckWorkerRunning reads its count.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> dfuWorkerSynchronizers = new();

    /// <summary>
    /// Makes "compare, store, start worker" in TryAddDeviceToNewerDfuCheck exclusive with the
    /// worker's end-of-loop "anything new?" test. Without it, an update stored between that test
    /// and the worker's exit could be lost: the new worker would fail to get the semaphore, and the
    /// old worker would already be leaving.
    /// </summary>
    private readonly Lock dfuCheckLock = new();

    /// <summary>
    /// Guards the test-and-set on deviceIdCurrentlyRunningCheckForVersion so two callers cannot
    /// both see "not running".
    /// </summary>
    private readonly Lock checkingForCurrentlyRunningVersionLock = new();

    /// <summary>
    /// How long a triggered worker waits for the semaphore on sensitive triggers (device updated,
    /// another device detached, WUS update). Other triggers use zero and give up at once if a
    /// worker is busy.
    /// </summary>
    private readonly TimeSpan sensitiveDfuCheckWaitTime;

    private readonly IServiceProvider serviceProvider;

    /// <summary>
    /// Gates TryScheduleImmediateDfuAsync; when false, every availability check only publishes
    /// state.
    /// </summary>
    private readonly bool scheduleImmediateDfu;

    /// <summary>
    /// Wires the handlers to the bus and keeps the dependencies; option values read here are
    /// captured once and not re-read later.
    /// </summary>
    public DfuAvailabilityBackgroundService(
        ILogger<DfuAvailabilityBackgroundService> logger,
        IOptions<DfuOptions> dfuOptions,
        IOptions<LensOptions> lensOptions,
        IOptions<ServiceOptions> serviceOptions,
        IBus eventBus,
        IFirmwareVersionGetter newestFirmwareVersionGetter,
        ITargetFirmwareResolver targetFirmwareResolver,
        IDfuAvailabilityWarningsProcessor automaticNewerDFUWarningsProcessor,
        IPostponeDfuManager postponeDfuManager,
        IOptions<StandaloneDfuOptions> standaloneDfuOptions,
        IServiceProvider serviceProvider,
        IDeviceBlockingState deviceBlockingState)
        : base(logger, "DfuAvailabilityBackgroundService", eventBus, ShutdownTimeouts.DefaultBackgroundService)
    {
        // Fifteen event types are mapped. The three async handlers are registered non-blocking;
        // the rest are synchronous and hand long work to tracked tasks.
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterNonBlocking<GetAvailableNewerDFURequest>(HandleGetAvailableNewerDFUAsync)
            .RegisterBlocking<DisplayManagerFirmwareUpdateAvailable>(HandleDisplayFirmwareUpdateAvailable)
            .RegisterBlocking<WusFirmwareUpdateAvailable>(HandleWusFirmwareUpdateAvailable)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
            .RegisterBlocking<PostponeDFURequested>(HandlePostponedDFURequested)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<ClientUnregistered>(HandleClientUnregistered)
            .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
            .RegisterNonBlocking<DfuStepSucceeded>(HandleDfuStepSucceededAsync)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationRegistered)
            .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged);

        firmwareVersionGetter = newestFirmwareVersionGetter;
        firmwareResolver = targetFirmwareResolver;
        this.logger = logger;
        this.dfuOptions = dfuOptions;
        this.serviceOptions = serviceOptions;
        this.serviceProvider = serviceProvider;
        dfuAvailabilityWarningsProcessor = automaticNewerDFUWarningsProcessor;
        this.deviceBlockingState = deviceBlockingState;
        // Captured from options but not read again in this class.
        postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
        cloudConnectivityDisabled = lensOptions.Value.DisableCloudConnectivity;
        postponeManager = postponeDfuManager;
        // Converted from seconds; a setting of 30 gives a 30-second semaphore wait on sensitive
        // triggers.
        sensitiveDfuCheckWaitTime = TimeSpan.FromSeconds(dfuOptions.Value.SensitiveDfuCheckMaxWaitTimeInSeconds);
        scheduleImmediateDfu = standaloneDfuOptions.Value.ScheduleImmediateDfu;
    }

    /// <summary>
    /// Asynchronously initializes the background service.
    /// </summary>
    /// <param name="gracefulShutdownToken">
    /// A <see cref="CancellationToken"/> to signal when graceful shutdown has started.
    /// </param>
    /// <returns>
    /// A task that represents the asynchronous initialization operation.
    /// The base <see cref="Microsoft.Extensions.Hosting.BackgroundService"/> uses this lifecycle hook to start the service's execution.
    /// </returns>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Subscribes to the end of device blocking so devices blocked by a call are re-checked;
        // Shutdown removes this handler.
        deviceBlockingState.OnBlockingStateUnblocked += OnBlockingStateUnblocked;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;
    }

    private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
    {
        // The value is stored before the check starts, so a worker polling in CheckBatteryAsync
        // finds the key on its next 0.5-second tick.
        DeviceIdDfuBatterySufficiencyPairs[changed.DeviceId] = changed.Sufficient;

        // Does nothing unless the device is in DfuAvailabilityDevicesData.
        TryStartDfuCheckNow(changed.DeviceId);
    }

    private void HandleClientUnregistered(ClientUnregistered unregistered)
    {
        // ldRunning is cleared only under one configuration flavor and one client name; any other
        // unregistration leaves it as it was.
        if (serviceOptions.Value.ConfigurationFlavor != "Lens Desktop")
        {
            return;
        }

        if (unregistered.Name != "Lens Desktop UI")
        {
            return;
        }

        logger.LogInformation("Client unregistered.");

        // Same lock as the registration and attach handlers, so clearing the flag cannot overlap
        // their read-and-launch.
        lock (ldRegistrationActions)
        {
            ldRunning = false;
        }
    }

    private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
    {
        // Either recognized flavor marks the application as cloud-registered; any other flavor
        // leaves the flag unchanged but still re-checks the devices below.
        if (serviceOptions.Value.ConfigurationFlavor == "Lens Desktop")
        {
            ld2ConnectedIot = true;
        }

        if (serviceOptions.Value.ConfigurationFlavor == "Valnenex Studio")
        {
            ld2ConnectedIot = true;
        }

        logger.LogTrace("Application device registered. Component: {Component}", cloud.Component);

        // Every known device is re-checked because the resolver now receives ld2ConnectedIot as
        // true; busy devices are skipped by the zero-wait worker.
        foreach ((string deviceId, DeviceData _) in DfuAvailabilityDevicesData)
        {
            TryStartDfuCheckNow(deviceId);
        }
    }

    private void HandleClientRegistered(ClientRegistered registered)
    {
        // Only the two listed UI client names count; other clients are ignored without logging.
        if (registered.Name != "Lens Desktop UI" && registered.Name != "Valnenex Studio Desktop UI")
        {
            return;
        }

        logger.LogInformation("Client registered. Addressing any expired postpone DFUs.");

        // Inside the lock, the flag is set and two tracked tasks are started. One runs overdue
        // postpones over all known devices, with
        // CheckDfuRequirementsForOverduePostponeDevicesAsync as the requirement check and
        // TryScheduleDfuAsync as the scheduler. The other restarts waits for unfinished postpones
        // with TryStartDfuCheckNow as its callback.
        lock (ldRegistrationActions)
        {
            ldRunning = true;
            tasksTracker.Add(Task.Run(() => postponeManager.ExecuteOverduePostponesAsync(DfuAvailabilityDevicesData, CheckDfuRequirementsForOverduePostponeDevicesAsync,
                (useLatest, deviceId, version, archiveUrl, policyRequested, silentUpdate, checkDfuAvailability) => TryScheduleDfuAsync(useLatest, deviceId, version, archiveUrl, policyRequested, silentUpdate, checkDfuAvailability), gracefulShutdownToken), gracefulShutdownToken));

            tasksTracker.Add(Task.Run(() => postponeManager.RestartWaitingForUnfinishedPostponesAsync(TryStartDfuCheckNow, gracefulShutdownToken), gracefulShutdownToken));
        }
    }

    private void HandlePostponedDFURequested(PostponeDFURequested requested)
    {
        // Hands the request to the postpone manager on a tracked background task. The first
        // callback wraps the synchronous TryStartDfuCheckNow in an async delegate; the second
        // schedules through TryScheduleDfuAsync.
        tasksTracker.Add(Task.Run(() => postponeManager.HandlePostponedDfuRequestedAsync(requested, async deviceId =>
        {
            TryStartDfuCheckNow(deviceId);
            await Task.CompletedTask;
        }, (useLatest, deviceId, version, archiveUrl, policyRequested, silentUpdate, checkDfuAvailability) =>
            TryScheduleDfuAsync(useLatest, deviceId, version, archiveUrl, policyRequested, silentUpdate, checkDfuAvailability), gracefulShutdownToken), gracefulShutdownToken));
    }

    private void TryClearPostponeStatusForDevice(string deviceId)
    {
        postponeManager.ClearPostponeStatusForDevice(deviceId);
    }

    private void TrySavePostponeDFUData()
    {
        postponeManager.Save();
    }

    /// <summary>
    /// Stores the device and may start its worker first; then, if a UI client is running, overdue
    /// postpones are re-run over all devices, which now include this one.
    /// </summary>
    private void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        AttachOrUpdateDevice(deviceAttached.Properties);

        lock (ldRegistrationActions)
        {
            if (ldRunning)
            {
                tasksTracker.Add(Task.Run(() => postponeManager.ExecuteOverduePostponesAsync(DfuAvailabilityDevicesData, CheckDfuRequirementsForOverduePostponeDevicesAsync,
                    (useLatest, deviceId, version, archiveUrl, policyRequested, silentUpdate, checkDfuAvailability) => TryScheduleDfuAsync(useLatest, deviceId, version, archiveUrl, policyRequested, silentUpdate, checkDfuAvailability), gracefulShutdownToken), gracefulShutdownToken));
            }
        }
    }

    private bool IsDfuCheckNeeded(DeviceData deviceData)
    {
        return IsDfuCheckNeeded(deviceData, out _);
    }

    /// <summary>
    /// Returns true for a device ID not yet stored. For a stored device it returns true when the
    /// firmware string differs, when either earbud state differs, or when the stored state is
    /// UpgradeCompleted and the new state is Attached. For example, stored "1.2.0" with incoming
    /// "1.3.0" gives true; the same version and earbud states with a state that stays Attached
    /// gives false.
    /// </summary>
    private bool IsDfuCheckNeeded(DeviceData deviceData, out DeviceData? existingDevice)
    {
        if (DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out existingDevice))
        {
            // Plain string inequality, so two spellings of one version, such as with and without a
            // leading letter, count as a change.
            bool firmwareChanged = deviceData.FirmwareVersion != existingDevice.FirmwareVersion;
            bool multiComponentChanged = !IsSameMultiComponentState(deviceData.MultiComponentState, existingDevice.MultiComponentState);
            bool finishedUpgrading = existingDevice.State == DeviceState.UpgradeCompleted && deviceData.State == DeviceState.Attached;

            return multiComponentChanged || firmwareChanged || finishedUpgrading;
        }

        return true;
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        // Must run before AttachOrUpdateDevice overwrites the stored entry; afterwards the device
        // would be compared with itself and the check would never look needed.
        bool isDfuCheckNeeded = IsDfuCheckNeeded(deviceUpdated.Properties, out DeviceData? existingDevice);

        // This may already start a zero-wait worker; the sensitive-wait call below then waits up
        // to sensitiveDfuCheckWaitTime for that worker instead of being dropped.
        AttachOrUpdateDevice(deviceUpdated.Properties);

        if (isDfuCheckNeeded)
        {
            TryStartDfuCheckNow(deviceUpdated.Properties.DeviceId, sensitiveDfuCheckWaitTime);
        }
        else
        {
            logger.LogDebug("[{DeviceId}] Device updated, MultiComponentState is: {MultiComponentState}, existing firmware version: {ExistingFirmwareVersion}, updated firmware version: {FirmwareVersion}",
                deviceUpdated.Properties.DeviceId, deviceUpdated.Properties.MultiComponentState, existingDevice?.FirmwareVersion, deviceUpdated.Properties.FirmwareVersion);
        }
    }

    /// <summary>
    /// For each known device, starts a tracked task that first publishes a quick status with only
    /// the in-call warning applied, then always runs the full availability check in its finally
    /// block.
    /// </summary>
    private void OnBlockingStateUnblocked()
    {
        foreach ((string deviceId, DeviceData _) in DfuAvailabilityDevicesData)
        {
            // Entries can be removed while the concurrent dictionary is enumerated, so each key is
            // looked up again before work is scheduled.
            if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out DeviceData? deviceData))
            {
                tasksTracker.Add(Task.Run(async () =>
                {
                    try
                    {
                        List<DFUWarning> statuses = [];

                        // Read again inside the task because the device may have detached between
                        // scheduling and running; returning here still runs the finally block.
                        if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out DeviceData? currentDeviceData))
                        {
                            return;
                        }

                        var devicesInCall = await deviceBlockingState.GetDevicesInCallAsync();
                        bool isInCall = await deviceBlockingState.IsInCallAsync();

                        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, devicesInCall, isInCall);

                        // Publish partial result with in-call status applied
                        subscription.Publish(new DeviceDFUStatusResponse
                        {
                            DeviceId = currentDeviceData.DeviceId,
                            Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                            Statuses = statuses.ToImmutableList()
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "[{DeviceId}] Error updating in-call status after DFU blocking state change", deviceData.DeviceId);
                    }
                    finally
                    {
                        // Runs even when the in-call update threw. It gets the captured data, and
                        // CheckDfuAvailabilityAsync reads the current entry itself.
                        await CheckDfuAvailabilityAsync(deviceData);
                    }
                }, gracefulShutdownToken));
            }
        }
    }

    /// <summary>
    /// Two nulls count as equal and one null as different; otherwise only the left and right earbud
    /// values are compared.
    /// </summary>
    private bool IsSameMultiComponentState(MultiComponentState? first, MultiComponentState? second)
    {
        if (first is null && second is null)
        {
            return true;
        }

        if (first is null || second is null)
        {
            return false;
        }

        return first.LeftEarbud == second.LeftEarbud && first.RightEarbud == second.RightEarbud;
    }


    /// <summary>
    /// Each enumerated device goes through the same path as an attach, including the state filter
    /// and worker start.
    /// </summary>
    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (DeviceData deviceData in devicesEnumerated.DevicesProperties)
        {
            AttachOrUpdateDevice(deviceData);
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Order matters: the device leaves the warnings cache first, then the check dictionary,
        // where an ID-only status is published. Only then are the devices the processor reports
        // for a detach force-checked with the sensitive wait.
        dfuAvailabilityWarningsProcessor.RemoveDeviceFromCache(deviceDetached.Properties);

        RemoveDeviceFromNewerDFUCheck(deviceDetached.Properties.DeviceId);

        foreach (string deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Detach))
        {
            TryStartDfuCheckNow(deviceId, sensitiveDfuCheckWaitTime);
        }
    }

    private void AttachOrUpdateDevice(DeviceData deviceData)
    {
        dfuAvailabilityWarningsProcessor.AddDeviceToCache(deviceData);

        TryAddDeviceToNewerDfuCheck(deviceData);
    }

    /// <summary>
    /// Only triggers a check; the answer arrives later as published DeviceDFUStatusResponse events,
    /// and an unknown device produces nothing.
    /// </summary>
    private Task HandleGetAvailableNewerDFUAsync(GetAvailableNewerDFURequest request)
    {
        TryStartDfuCheckNow(request.DeviceId);

        return Task.CompletedTask;
    }

    private async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // A policy addressed to the application itself is ignored.
        if (postponeDfuRequested.DeviceId == postponeDfuRequested.ApplicationDeviceId)
        {
            return;
        }

        // Software components are handled elsewhere, so no postpone record or DFU is made for them
        // here.
        if (ApplicationInfoProvider.IsSoftwareComponent(postponeDfuRequested.DeviceId))
        {
            logger.LogDebug("Skipping policy update for software component {DeviceId} - handled by LensDesktopSoftwareUpdateBackgroundService", postponeDfuRequested.DeviceId);
            return;
        }

        // Update policy records
        if (DeviceIdDfuPostponesDataPairs.TryGetValue(postponeDfuRequested.DeviceId, out PostponeUpdateData? policyRecord))
        {
            // An identical policy returns before any record change, check, policy signal or
            // publish.
            if (PostponeDfuManager.IsSamePolicy(postponeDfuRequested, policyRecord))
            {
                logger.LogDebug("Received same policy for device {DeviceId}, ignoring", postponeDfuRequested.DeviceId);
                return;
            }

            // Read before UpdatePostponeData so the comparison below uses the number of postpones
            // made under the previous record.
            int postponeDfuCount = policyRecord.NumberOfPostpones;
            postponeManager.UpdatePostponeData(postponeDfuRequested);

            // If the policy arrived after the device had already used all its allowed postpones (e.g. offline client),
            // treat this as an immediate DFU trigger.
            if (postponeDfuRequested.AllowUpdatePostponeTimes != -1 && postponeDfuCount > postponeDfuRequested.AllowUpdatePostponeTimes && postponeDfuRequested.AllowUpdatePostponeTimes != 0)
            {
                logger.LogInformation("[{DeviceId}] Postpone limit already reached when policy arrived, scheduling DFU", postponeDfuRequested.DeviceId);
                // A null UseLatest defaults to true; checkDfuAvailability makes the scheduler
                // re-verify requirements first.
                await TryScheduleDfuAsync(postponeDfuRequested.UseLatest ?? true, postponeDfuRequested.DeviceId, postponeDfuRequested.Version, postponeDfuRequested.ArchiveUrl,
                    policyRequested: true, silentUpdate: false, checkDfuAvailability: true);
            }

            // In this branch the check starts before the policy gate is set, so a worker blocked
            // in AwaitForPoliciesAsync continues once the next line sets it.
            TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
            // Since policy has arrived, set deviceIdPolicyReceived to true so that the DFU availability check can continue
            TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
        }
        else
        {
            // First policy for this device: a record with zero postpones and the policy's limit
            // and target is added, then saved.
            DeviceIdDfuPostponesDataPairs.TryAdd(postponeDfuRequested.DeviceId, new PostponeUpdateData
            {
                NumberOfPostpones = 0,
                DateWhenPostponeFinishes = null,
                AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes,
                UseLatest = postponeDfuRequested.UseLatest,
                Version = postponeDfuRequested.Version,
                ArchiveUrl = postponeDfuRequested.ArchiveUrl,
                IgnorePolicyDfuAndUseReleaseChannel = postponeDfuRequested.IgnorePolicyDfuAndUseReleaseChannel
            });

            // Saved before the gate is opened and the check started, so the check's postpone
            // validation sees a persisted record.
            TrySavePostponeDFUData();

            // Since policy has arrived, set deviceIdPolicyReceived to true so that the DFU availability check can continue
            TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
            TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
        }

        // Published for both new and changed policies, keyed by LensDeviceId, with the limit sent
        // as text, for example "-1".
        subscription.Publish(new DeviceSoftwareSettingsUpdated
        {
            DeviceId = postponeDfuRequested.LensDeviceId,
            AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString()
        });

        // Runs after the postpone record is updated, so a silent or forced schedule works on the
        // new policy.
        await TryScheduleSilentDfuAsync(postponeDfuRequested);
    }

    private async Task TryScheduleSilentDfuAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // A limit of zero postpones means the user gets no prompt and the update is silent.
        bool silentUpdate = postponeDfuRequested.AllowUpdatePostponeTimes == 0;
        // Requests for this fixed identifier (compared case-insensitively) are scheduled as
        // non-silent updates even when the policy allows postpones.
        bool isLdUi = postponeDfuRequested.LensDeviceId.Equals("e2dd76fbc516421588c81c32a941c506", StringComparison.OrdinalIgnoreCase);

        // Scheduling silent update for AllowUpdatePostponeTimes == 0
        // Scheduling update for isLdUi == true
        if (silentUpdate || isLdUi)
        {
            // Matches on either ID field and takes the first match in dictionary enumeration
            // order; with no match nothing is scheduled.
            DeviceData? deviceData = DfuAvailabilityDevicesData.Values.FirstOrDefault(d => d.DeviceId == postponeDfuRequested.DeviceId || d.LensDeviceId == postponeDfuRequested.LensDeviceId);
            if (deviceData == null)
            {
                logger.LogDebug("Cannot schedule DFU for device {DeviceId} - device data not found", postponeDfuRequested.DeviceId);
                return;
            }

            // Both versions pass through TrimPrecedingLetterVFromVersionString before comparing,
            // and a result of zero means the device already runs the requested version.
            if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion))
            {
                string currentVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                string targetVersion = postponeDfuRequested.Version.TrimPrecedingLetterVFromVersionString();

                if (VersionsHelper.Compare(currentVersion, targetVersion) == 0)
                {
                    logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} - skipping silent DFU scheduling",
                        deviceData.DeviceId, deviceData.FirmwareVersion);
                    return;
                }
            }

            // Latest mode. With an explicit version, equality skips scheduling. With no version,
            // the newest stepped firmware is fetched and compared.
            if (postponeDfuRequested.UseLatest is true)
            {
                if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion))
                {
                    string currentVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                    string targetVersion = postponeDfuRequested.Version.TrimPrecedingLetterVFromVersionString();

                    if (VersionsHelper.Compare(currentVersion, targetVersion) == 0)
                    {
                        logger.LogInformation("Device {DeviceId} already has version {CurrentVersion} which is same as {TargetVersion} - skipping silent DFU scheduling",
                            deviceData.DeviceId, deviceData.FirmwareVersion, postponeDfuRequested.Version);
                        return;
                    }
                }
                else if (string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion) && !string.IsNullOrEmpty(deviceData.LensProductId))
                {
                    logger.LogDebug("Fetching latest available firmware for device {DeviceId} with LensProductId {LensProductId}",
                        deviceData.DeviceId, deviceData.LensProductId);

                    try
                    {
                        // An empty string is passed as the current version.
                        var steppedFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId, "");

                        if (string.IsNullOrEmpty(steppedFirmwareInfo?.Version))
                        {
                            logger.LogWarning("Could not get latest firmware version for device {DeviceId} - aborting silent update",
                                deviceData.DeviceId);
                            return;
                        }

                        var currentVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                        var latestVersion = steppedFirmwareInfo.Version.TrimPrecedingLetterVFromVersionString();

                        // A device at or above the latest available version is skipped; for
                        // example, current 3.0 against latest 2.9 gives a result of at least zero.
                        if (VersionsHelper.Compare(currentVersion, latestVersion) >= 0)
                        {
                            logger.LogInformation("Device {DeviceId} already has the latest firmware version {CurrentVersion} (latest: {LatestVersion}) - skipping silent DFU scheduling",
                                deviceData.DeviceId, deviceData.FirmwareVersion, steppedFirmwareInfo.Version);
                            return;
                        }

                        logger.LogInformation("Device {DeviceId} has firmware version {CurrentVersion}, latest available is {LatestVersion} - will schedule update",
                            deviceData.DeviceId, deviceData.FirmwareVersion, steppedFirmwareInfo.Version);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error checking latest firmware version for device {DeviceId} - proceeding with update as fallback",
                            deviceData.DeviceId);
                    }
                }

                string logMessage = silentUpdate
                    ? $"Scheduling silent DFU to newest available firmware for device {postponeDfuRequested.DeviceId}"
                    : $"Scheduling DFU to newest available firmware for device {postponeDfuRequested.DeviceId}";

                logger.LogDebug(logMessage);
                // Tracked but not awaited. Empty version and URL are passed because a Latest
                // request carries neither; checkDfuAvailability makes requirements be checked
                // again before publishing.
                tasksTracker.Add(TryScheduleDfuAsync(useLatest: true,
                    deviceId: postponeDfuRequested.DeviceId,
                    version: "",
                    archiveUrl: "",
                    policyRequested: true,
                    silentUpdate: silentUpdate,
                    checkDfuAvailability: true));
            }
            else
            {
                // Pinned-version mode: the policy's version and archive URL become a CustomUrl
                // request, and without a version nothing is scheduled.
                string? firmwareVersion = postponeDfuRequested.Version;

                if (string.IsNullOrEmpty(firmwareVersion))
                {
                    logger.LogWarning("Cannot schedule DFU for device {DeviceId} - no firmware version specified",
                        postponeDfuRequested.DeviceId);
                    return;
                }

                string logMessage = silentUpdate
                    ? $"Scheduling silent DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}"
                    : $"Scheduling DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}";

                logger.LogDebug(logMessage);
                tasksTracker.Add(TryScheduleDfuAsync(useLatest: false,
                    deviceId: postponeDfuRequested.DeviceId,
                    version: firmwareVersion,
                    archiveUrl: postponeDfuRequested.ArchiveUrl,
                    policyRequested: true,
                    silentUpdate: silentUpdate,
                    checkDfuAvailability: true));
            }
        }
        else
        {
            logger.LogDebug($"Not scheduling immediate DFU for device {postponeDfuRequested.DeviceId} - policy allows postponing");
        }
    }

    private void HandleDfuStatusChanged(DfuStatusChanged changed)
    {
        logger.LogDebug("[{DeviceId}] DfuStatusChanged received: ScheduleStatus={ScheduleStatus}", changed.DeviceId, changed.ScheduleStatus);

        // Success and Completed both finish the postpone cycle: the manager is told first, then
        // the device's postpone status is cleared.
        if (changed.ScheduleStatus is DfuStatus.Success or DfuStatus.Completed)
        {
            logger.LogInformation("[{DeviceId}] DFU succeeded - clearing postpone status", changed.DeviceId);
            postponeManager.HandleDfuSucceeded(changed.DeviceId);
            TryClearPostponeStatusForDevice(changed.DeviceId);
        }
        else if (changed.ScheduleStatus == DfuStatus.Failed || changed.ScheduleStatus == DfuStatus.Skipped)
        {
            // Failed and Skipped let the manager put the postpone state back, as the log line
            // states.
            postponeManager.HandleDfuFailed(changed.DeviceId);
            logger.LogWarning("[{DeviceId}] DFU failed (ScheduleStatus={ScheduleStatus}) - postpone state restored",
                changed.DeviceId, changed.ScheduleStatus);
        }
        // DfuStatus.None, DfuStatus.Pending, DfuStatus.Busy are intermediate values — no postpone state change needed
        else if (changed.ScheduleStatus is not (DfuStatus.None or DfuStatus.Pending or DfuStatus.Busy))
        {
            logger.LogWarning("[{DeviceId}] DFU failed (ScheduleStatus={ScheduleStatus})", changed.DeviceId, changed.ScheduleStatus);
        }
    }

    /// <summary>
    /// Polls every 0.5 seconds until a battery sufficiency entry exists for the device; no other
    /// exit exists apart from cancellation. Cancellation makes Task.Delay throw
    /// TaskCanceledException, which CheckDfuAvailabilityAsync catches.
    /// </summary>
    private async Task<bool> CheckBatteryAsync(string deviceId, List<DFUWarning> statuses, CancellationToken cancellationToken)
    {
        double delayInSeconds = 0.5;

        while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId))
        {
            await Task.Delay(TimeSpan.FromSeconds(delayInSeconds), cancellationToken);
        }

        // The processor decides from the stored value and may add warnings to statuses; false
        // stops with a debug log.
        if (!dfuAvailabilityWarningsProcessor.CheckBattery(DeviceIdDfuBatterySufficiencyPairs, deviceId, statuses))
        {
            logger.LogDebug("[{DeviceId}] Device has no enough battery for DFU", deviceId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Opens the policy gate. An existing event is set; otherwise an already-set event is added, so
    /// a worker that adds one later keeps this one.
    /// </summary>
    private void TrySetPolicyReceivedForDevice(string deviceId)
    {
        if (deviceIdPolicyReceived.TryGetValue(deviceId, out ManualResetEventSlim? policyStatus))
        {
            policyStatus.Set();
        }
        else
        {
            deviceIdPolicyReceived.TryAdd(deviceId, new ManualResetEventSlim(true));
        }
    }

    /// <summary>
    /// Publishes a response carrying only the device ID, with no version or statuses, after the
    /// device leaves the check dictionary.
    /// </summary>
    private void RemoveDeviceFromNewerDFUCheck(string deviceId)
    {
        DfuAvailabilityDevicesData.TryRemove(deviceId, out _);

        subscription.Publish(new DeviceDFUStatusResponse
        {
            DeviceId = deviceId
        });
    }

    /// <summary>
    /// Devices that are Attaching, Detached or not flagged Attached are neither stored nor checked.
    /// </summary>
    private void TryAddDeviceToNewerDfuCheck(DeviceData deviceData)
    {
        if (deviceData.State == DeviceState.Attaching || !deviceData.Attached || deviceData.State == DeviceState.Detached)
        {
            return;
        }

        using Lock.Scope _ = dfuCheckLock.EnterScope();

        // Computed before the store below replaces the entry being compared with.
        bool isDfuCheckNeeded = IsDfuCheckNeeded(deviceData);

        DfuAvailabilityDevicesData[deviceData.DeviceId] = deviceData;

        if (isDfuCheckNeeded)
        {
            // Zero wait: if a worker already holds the semaphore, this one returns at once, and
            // the running worker picks up the new data at its exit test.
            tasksTracker.Add(RunDfuCheckWorkerAsync(deviceData.DeviceId, TimeSpan.FromSeconds(0)));
        }
    }

    /// <summary>
    /// True only while a worker holds the device's semaphore; a device never checked gives false.
    /// </summary>
    public bool IsDfuCheckWorkerRunning(string deviceId)
    {
        if (dfuWorkerSynchronizers.TryGetValue(deviceId, out SemaphoreSlim? synchronizer))
        {
            return synchronizer?.CurrentCount == 0;
        }

        return false;
    }

    /// <summary>
    /// Creates the device's semaphore lazily with a count of 1. Entries are not removed in this
    /// class, so a device keeps its semaphore after detaching.
    /// </summary>
    private SemaphoreSlim GetDfuCheckSynchronizer(string deviceId)
    {
        if (dfuWorkerSynchronizers.TryGetValue(deviceId, out SemaphoreSlim? synchronizer))
        {
            if (synchronizer != null)
            {
                return synchronizer;
            }
        }

        SemaphoreSlim newSynchronizer = new SemaphoreSlim(initialCount: 1, maxCount: 1);
        dfuWorkerSynchronizers[deviceId] = newSynchronizer;
        return newSynchronizer;
    }

    /// <summary>
    /// Waits up to maxWaitTime for the semaphore; with zero, a busy device returns at once. While
    /// the device stays stored, it runs a check and then, under dfuCheckLock, asks whether the
    /// stored entry differs from the snapshot it just checked. For example, a firmware change
    /// stored mid-check causes another pass with the new data.
    /// </summary>
    private async Task RunDfuCheckWorkerAsync(string deviceId, TimeSpan maxWaitTime)
    {
        var synchronizer = GetDfuCheckSynchronizer(deviceId);

        if (!await synchronizer.WaitAsync(maxWaitTime))
        {
            if (maxWaitTime.TotalMilliseconds == 0)
            {
                logger.LogTrace("[{DeviceId}] is currently checking for version, ignoring", deviceId);
            }
            else
            {
                logger.LogTrace("[{DeviceId}] is currently checking for version and max wait time exceeded, skipping new check", deviceId);
            }

            return;
        }

        try
        {
            while (DfuAvailabilityDevicesData.TryGetValue(deviceId, out var dfuAvailabilityDevicesData))
            {
                // TryAdd keeps an existing gate, whether set or not, so a policy that arrived
                // before the first check is not lost.
                deviceIdPolicyReceived.TryAdd(dfuAvailabilityDevicesData.DeviceId, new ManualResetEventSlim(false));

                await CheckDfuAvailabilityAsync(dfuAvailabilityDevicesData);

                using Lock.Scope _ = dfuCheckLock.EnterScope();

                // If the device was removed meanwhile, the lookup inside reports "needed", and the
                // loop then stops because the while condition finds no entry.
                if (!IsDfuCheckNeeded(dfuAvailabilityDevicesData))
                {
                    logger.LogDebug("[{DeviceId}] No new data for DFU check, exiting worker", deviceId);
                    break;
                }

                logger.LogDebug("[{DeviceId}] new data for DFU check, continuing worker", deviceId);
            }
        }
        finally
        {
            // Released in finally, so an exception in the check still frees the device for later
            // workers.
            synchronizer.Release();
        }
    }

    /// <summary>
    /// Runs one full check: requirements, first status publish, policy wait, postpone validation
    /// and firmware resolution. Returning early is normal, and each exit is logged.
    /// </summary>
    private async Task CheckDfuAvailabilityAsync(DeviceData deviceData)
    {
        // Test-and-set under the lock, so the worker and the unblock task cannot both pass for one
        // device.
        using (checkingForCurrentlyRunningVersionLock.EnterScope())
        {
            if (IsSoftwareCheckCurrentlyRunningForDevice(deviceData))
            {
                // Returns before the try block, so the finally that clears the running flag does
                // not run and the flag stays with the check that owns it.
                return;
            }
        }

        List<DFUWarning> statuses = [];

        try
        {
            logger.LogDebug("[{DeviceId}] Starting DFU availability check.", deviceData.DeviceId);

            // The captured data may be stale or the device may be gone, so the stored entry is
            // used from here on.
            if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out DeviceData? currentDeviceData))
            {
                logger.LogWarning($"[{deviceData.DeviceId}] Device is not in dictionary anymore, stopping automatic newer DFU mechanism");
                return;
            }

            try
            {
                // Cancellation while waiting for battery data arrives here as
                // TaskCanceledException and ends the check quietly.
                bool checkDfuRequirements = await CheckDfuRequirements(currentDeviceData, statuses);

                if (!checkDfuRequirements)
                {
                    logger.LogDebug("[{DeviceId}] DFU requirements check failed, stopping DFU availability check", deviceData.DeviceId);
                    return;
                }
            }
            catch (TaskCanceledException)
            {
                logger.LogDebug("[{DeviceId}] DFU availability check was cancelled", deviceData.DeviceId);
                return;
            }

            // Requirement warnings are published before the policy wait, so listeners get a status
            // without waiting for policies.
            subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                Statuses = statuses.ToImmutableList()
            });

            // Without a firmware version, nothing can be compared, so the check ends after the
            // status above.
            if (string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion))
            {
                logger.LogDebug("[{DeviceId}] Firmware version is not available, stopping DFU availability check", deviceData.DeviceId);
                statuses.Clear();
                return;
            }

            // False means waiting failed or was cancelled; a timeout still counts as received.
            bool policiesReceived = await AwaitForPoliciesAsync(deviceData);

            if (!policiesReceived)
            {
                logger.LogDebug("[{DeviceId}] Policies not received, stopping DFU availability check", deviceData.DeviceId);
                return;
            }

            dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(currentDeviceData, statuses, DeviceIdDfuPostponesDataPairs);

            // Added to the tracker and awaited, so the flag is cleared only after firmware
            // resolution ends.
            await tasksTracker.Add(HandleGetFirmwareVersionAsync(currentDeviceData, statuses));

            statuses.Clear();

            logger.LogDebug("[{DeviceId}] Finished DFU availability check", deviceData.DeviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Dfu availability mechanism exited unexpectedly", deviceData.DeviceId);
        }
        finally
        {
            // Runs on every exit after the running check, including errors, so the device can be
            // checked again.
            deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = false;
        }
    }

    /// <summary>
    /// Compares the version reported for a display device with the stored one and publishes a
    /// single status. For example, reported 1.5 against current 1.4 gives IsNewerFirmwareAvailable.
    /// </summary>
    private void HandleDisplayFirmwareUpdateAvailable(DisplayManagerFirmwareUpdateAvailable req)
    {
        logger.LogInformation("[{DeviceId}] Display device firmware update available: {FirmwareVersion}", req.DeviceId, req.FirmwareVersion);

        try
        {
            // Find device by DeviceId
            if (!DfuAvailabilityDevicesData.TryGetValue(req.DeviceId, out DeviceData? currentDeviceData))
            {
                logger.LogWarning("[{DeviceId}] Display device is not available", req.DeviceId);
                return;
            }

            string thisDeviceVersion = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
            string newDeviceVersion = req.FirmwareVersion.TrimPrecedingLetterVFromVersionString();

            // The reported version is the first argument, so a positive result means the reported
            // firmware is newer.
            int versionCompareResult = VersionsHelper.Compare(newDeviceVersion, thisDeviceVersion);

            List<DFUWarning> statuses = [];

            if (versionCompareResult > 0)
            {
                statuses.Add(DFUWarning.IsNewerFirmwareAvailable);
            }
            else if (versionCompareResult == 0)
            {
                statuses.Add(DFUWarning.IsDeviceFirmwareSameAsNewestAvailable);
            }
            else
            {
                statuses.Add(DFUWarning.ReadyNoNewerFirmwareAvailable);
            }

            // The published version is the reported one, not the device's current version.
            subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = newDeviceVersion, // version from Display manager
                Statuses = statuses.ToImmutableList()
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Display device firmware availability mechanism exited unexpectedly");
            // Rethrown after logging, so the failure also reaches the bus handler.
            throw;
        }
    }

    private void HandleWusFirmwareUpdateAvailable(WusFirmwareUpdateAvailable req)
    {
        // Ignored entirely when cloud connectivity is disabled; the checks then run in order:
        // device ID, non-empty version, valid version format.
        if (cloudConnectivityDisabled)
        {
            logger.LogDebug("Ignoring WUS firmware update event: cloud connectivity disabled (Cloudless mode)");
            return;
        }

        if (string.IsNullOrWhiteSpace(req.DeviceId))
        {
            logger.LogWarning("Received WUS firmware update event with empty device id");
            return;
        }

        string firmwareVersion = req.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
        if (string.IsNullOrWhiteSpace(firmwareVersion))
        {
            logger.LogWarning("[{DeviceId}] Ignoring WUS firmware update event with empty version", req.DeviceId);
            return;
        }

        if (!VersionsHelper.IsValidVersionFormat(firmwareVersion))
        {
            logger.LogWarning("[{DeviceId}] Ignoring WUS firmware update event with invalid version: {FirmwareVersion}", req.DeviceId, firmwareVersion);
            return;
        }

        // Store the firmware file path for WUS updates
        firmwareResolver.AddOrUpdateWusTarget(req.DeviceId, firmwareVersion, req.FirmwareFilePath);

        logger.LogInformation("[{DeviceId}] WUS firmware update available: {FirmwareVersion}, firmware path: {FirmwareFilePath}",
            req.DeviceId, firmwareVersion, req.FirmwareFilePath);
        // Uses the sensitive wait so a running worker does not swallow this trigger.
        TryStartDfuCheckNow(req.DeviceId, sensitiveDfuCheckWaitTime);
    }

    /// <summary>
    /// Returns false to stop the check. Non-monitor devices that no executor supports are removed
    /// and their statuses published. After that come the battery wait, the in-call warning, device
    /// status, general requirements, and force-checks for devices the processor reports for an
    /// attach.
    /// </summary>
    private async Task<bool> CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (currentDeviceData.DeviceType != DeviceType.Monitor) // Lens Desktop behavior
        {
            if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
            {
                // Removal publishes an ID-only response first; the response with the warnings
                // follows it.
                RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);

                subscription.Publish(new DeviceDFUStatusResponse
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                    Statuses = statuses.ToImmutableList()
                });

                return false;
            }
        }

        // The battery check is awaited through the tracker; its boolean result does not affect the
        // return value here.
        await tasksTracker.Add(CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken));

        var devicesInCall = await deviceBlockingState.GetDevicesInCallAsync();
        bool isInCall = await deviceBlockingState.IsInCallAsync();

        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, devicesInCall, isInCall);

        // False only for a device that is upgrading; CheckStatuses publishes that case itself.
        if (!await CheckStatuses(currentDeviceData, statuses))
        {
            return false;
        }

        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        // Other devices the processor reports for an attach are re-checked with zero wait.
        foreach (string deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Attach))
        {
            TryStartDfuCheckNow(deviceId);
        }

        return true;
    }

    /// <summary>
    /// An upgrading device gets two publishes, its current version and then the next stepped
    /// version, and the check stops. Otherwise the processor's verdict may remove the device from
    /// checking, yet true is still returned.
    /// </summary>
    private async Task<bool> CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (currentDeviceData.State == DeviceState.Upgrading)
        {
            // "Unknown" replaces a missing version and is also passed to the stepped lookup.
            var firmwareVersion = string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion) ? "Unknown" : currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
            subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = firmwareVersion,
                Statuses = statuses.ToImmutableList()
            });

            var steppedFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(currentDeviceData.LensProductId, firmwareVersion);

            subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = string.IsNullOrWhiteSpace(steppedFirmwareInfo.Version) ? firmwareVersion : steppedFirmwareInfo.Version,
                Statuses = statuses.ToImmutableList()
            });

            return false;
        }

        if (dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses))
        {
            RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
        }

        return true;
    }

    /// <summary>
    /// Same checks as the main path, but it publishes nothing and removes nothing. Used by
    /// TryScheduleDfuAsync when checkDfuAvailability is true.
    /// </summary>
    public async Task<bool> DfuRequirementsMetAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            return false;
        }

        if (!await CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken))
        {
            return false;
        }

        var devicesInCall = await deviceBlockingState.GetDevicesInCallAsync();
        bool isInCall = await deviceBlockingState.IsInCallAsync();

        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, devicesInCall, isInCall);

        dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);

        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        // Any warning at all, not only blocking ones, counts as requirements not met.
        return statuses.Count == 0;
    }

    /// <summary>
    /// Callback for overdue postpones. It publishes and stops for unsupported devices; otherwise it
    /// adds postpone, battery, in-call, status and requirement warnings to the caller's list and
    /// publishes nothing.
    /// </summary>
    private async Task CheckDfuRequirementsForOverduePostponeDevicesAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            // Added explicitly on top of whatever the processor put into the list.
            statuses.Add(DFUWarning.DeviceNotSupportedByAnyExecutor);

            subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                Statuses = statuses.ToImmutableList()
            });

            return;
        }

        dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(currentDeviceData, statuses, DeviceIdDfuPostponesDataPairs);

        await tasksTracker.Add(CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken));

        var devicesInCall = await deviceBlockingState.GetDevicesInCallAsync();
        bool isInCall = await deviceBlockingState.IsInCallAsync();

        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, devicesInCall, isInCall);

        dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);

        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);
    }

    /// <summary>
    /// Resolves the target firmware and compares it with the current one, then turns the result
    /// into warnings. If no immediate DFU was scheduled, it publishes an update request (non-policy
    /// newer firmware only) and the availability state. Errors are logged and not rethrown.
    /// </summary>
    private async Task HandleGetFirmwareVersionAsync(DeviceData deviceData, List<DFUWarning> statuses)
    {
        try
        {
            var currentFirmwareVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();

            // Adds a cloud-disabled warning when that setting is on; resolution still runs
            // afterwards.
            dfuAvailabilityWarningsProcessor.CheckCloudDisabled(deviceData, statuses, cloudConnectivityDisabled);
            // Gets the postpone records and ld2ConnectedIot, so policy targets and application
            // registration both affect the chosen target.
            var targetFirmwareInfo = await firmwareResolver.ResolveTargetFirmwareInfoAsync(deviceData, statuses, currentFirmwareVersion, DeviceIdDfuPostponesDataPairs, ld2ConnectedIot);
            var firmwareDecision = firmwareResolver.ProcessFirmwareVersionComparison(deviceData, currentFirmwareVersion, targetFirmwareInfo);

            ApplyFirmwareVersionStatuses(deviceData, statuses, targetFirmwareInfo, firmwareDecision);

            // A scheduled immediate DFU replaces both publishes below.
            if (!await TryScheduleImmediateDfuAsync(deviceData, targetFirmwareInfo, firmwareDecision, statuses))
            {
                // Only non-policy targets that are newer produce a FirmwareUpdateRequestChanged.
                if (firmwareDecision.Source != TargetFirmwareSource.Policy && firmwareDecision.ComparisonResult == VersionComparisonResult.Higher)
                {
                    PublishFirmwareUpdateRequestChanged(deviceData, targetFirmwareInfo);
                }

                PublishFirmwareAvailabilityState(deviceData, statuses, currentFirmwareVersion, targetFirmwareInfo);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Error checking for firmware", deviceData.DeviceId);
        }
        finally
        {
            // Monitors always get a display-manager check request, even after an error, because
            // this runs in finally.
            if (deviceData.DeviceType == DeviceType.Monitor)
            {
                logger.LogInformation("[{DeviceId}] Device is MONITOR. Checking update with display manager.", deviceData.DeviceId);

                subscription.Publish(new DisplayFirmwareUpdateCheckRequested()
                {
                    DeviceId = deviceData.DeviceId,
                });
            }
        }
    }

    /// <summary>
    /// Returns true only after publishing a schedule. A WUS target with an archive is scheduled
    /// only when newer. Other targets are scheduled when newer, or when lower if the target comes
    /// from policy or cloud connectivity is disabled. For example, a lower policy target is
    /// scheduled, while a lower target with cloud connectivity on and no policy is not.
    /// </summary>
    private async Task<bool> TryScheduleImmediateDfuAsync(
        DeviceData deviceData,
        TargetFirmwareInfo targetFirmwareInfo,
        ProcessedFirmwareVersionComparisonResult firmwareDecision,
        IReadOnlyCollection<DFUWarning> statuses)
    {
        bool scheduleCustomFileDfu = firmwareDecision.Source == TargetFirmwareSource.Wus && !string.IsNullOrWhiteSpace(targetFirmwareInfo.ArchiveUrl);

        bool shouldSchedule = scheduleCustomFileDfu
            ? firmwareDecision.ComparisonResult == VersionComparisonResult.Higher
            : firmwareDecision.ComparisonResult == VersionComparisonResult.Higher
              || (firmwareDecision.ComparisonResult == VersionComparisonResult.Lower
                  && (firmwareDecision.Source == TargetFirmwareSource.Policy || cloudConnectivityDisabled));

        // When the standalone option is off, this always returns false and the caller falls back
        // to publishing.
        if (!scheduleImmediateDfu || !shouldSchedule)
        {
            return false;
        }

        // OperationFailed is excluded first, so on its own it never blocks; any other warning in
        // the blocking set stops scheduling.
        List<DFUWarning> blockers = statuses
            .Where(status => status != DFUWarning.OperationFailed)
            .Intersect(DFUWarningUtilities.WarningsBlockingDFU)
            .ToList();

        if (blockers.Count != 0)
        {
            logger.LogWarning("[{DeviceId}] DFU blockers detected, skipping immediate DFU scheduling. Statuses: {Statuses}",
                deviceData.DeviceId, string.Join(", ", blockers));
            return false;
        }

        bool policyRequested = firmwareDecision.Source == TargetFirmwareSource.Policy;
        // A null UseLatest means "latest" only when there is no archive URL: null with "" gives
        // true, null with a URL gives false.
        bool useLatest = targetFirmwareInfo.UseLatest ?? string.IsNullOrWhiteSpace(targetFirmwareInfo.ArchiveUrl);

        // checkDfuAvailability is false because statuses were just checked for blockers;
        // scheduleCustomFileDfu sends WUS files as CustomFile requests when useLatest is false.
        await TryScheduleDfuAsync(useLatest, deviceData.DeviceId, targetFirmwareInfo.ImmediateTargetVersion, targetFirmwareInfo.ArchiveUrl,
            policyRequested, silentUpdate: false, checkDfuAvailability: false, scheduleCustomFileDfu: scheduleCustomFileDfu);

        logger.LogInformation("[{DeviceId}] ScheduleImmediateDfu is enabled, scheduling immediate DFU. Source: {Source}, Version: {Version}, UseLatest: {UseLatest}",
            deviceData.DeviceId, firmwareDecision.Source, targetFirmwareInfo.ImmediateTargetVersion, useLatest);

        return true;
    }

    private void ApplyFirmwareVersionStatuses(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        TargetFirmwareInfo targetFirmwareInfo,
        ProcessedFirmwareVersionComparisonResult firmwareDecision)
    {
        // Policy targets get their own status rules and skip the generic mapping below.
        if (TryApplyPolicyDrivenFirmwareVersionStatuses(deviceData, statuses, targetFirmwareInfo, firmwareDecision))
        {
            return;
        }

        // Equal and Empty both report the device as current and remove any OperationFailed
        // warning.
        if (firmwareDecision.ComparisonResult is VersionComparisonResult.Equal or VersionComparisonResult.Empty)
        {
            logger.LogDebug("[{DeviceId}] No newer firmware version available. Comparison result: {ComparisonResult}. Current firmware version: {FirmwareVersion}",
                deviceData.DeviceId,
                firmwareDecision.ComparisonResult,
                deviceData.FirmwareVersion);

            statuses.Add(DFUWarning.IsDeviceFirmwareSameAsNewestAvailable);
            statuses.Remove(DFUWarning.OperationFailed);
        }
        else if (firmwareDecision.ComparisonResult == VersionComparisonResult.Lower)
        {
            // The processor decides which warnings a lower target produces.
            dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, firmwareDecision.ComparableTargetVersion, statuses);
        }
        else if (firmwareDecision.ComparisonResult == VersionComparisonResult.Higher)
        {
            statuses.Add(DFUWarning.IsNewerFirmwareAvailable);
        }
        else if (firmwareDecision.ComparisonResult == VersionComparisonResult.Error)
        {
            statuses.Add(DFUWarning.FirmwareNotAvailable);
        }
    }

    private void PublishFirmwareUpdateRequestChanged(DeviceData deviceData, TargetFirmwareInfo targetFirmwareInfo)
    {
        subscription.Publish(new FirmwareUpdateRequestChanged
        {
            DeviceId = deviceData.DeviceId,
            ArchiveUrl = targetFirmwareInfo.ArchiveUrl,
            Version = targetFirmwareInfo.ImmediateTargetVersion,
            SteppedVersionsList = targetFirmwareInfo.SteppedVersionsList.ToList()
        });
    }

    /// <summary>
    /// Publishes the final target version, or the current version when no final target was
    /// resolved, together with the release note URL and the collected statuses.
    /// </summary>
    private void PublishFirmwareAvailabilityState(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        string currentFirmwareVersion,
        TargetFirmwareInfo targetFirmwareInfo)
    {
        subscription.Publish(new DeviceDFUStatusResponse
        {
            DeviceId = deviceData.DeviceId,
            Version = string.IsNullOrWhiteSpace(targetFirmwareInfo.FinalTargetVersion)
                ? currentFirmwareVersion
                : targetFirmwareInfo.FinalTargetVersion,
            ReleaseNoteUrl = targetFirmwareInfo.ReleaseNoteUrl,
            Statuses = statuses.ToImmutableList()
        });
    }

    /// <summary>
    /// Returns true immediately with cloud connectivity disabled or when no gate exists for the
    /// device. Otherwise it waits with the configured maximum length and retry interval: a false
    /// result or cancellation returns false, and a timeout opens the gate and returns true.
    /// </summary>
    private async Task<bool> AwaitForPoliciesAsync(DeviceData deviceData)
    {
        if (cloudConnectivityDisabled)
        {
            return true;
        }

        if (deviceIdPolicyReceived.TryGetValue(deviceData.DeviceId, out ManualResetEventSlim? policyReceived))
        {
            try
            {
                var awaitForEventData = new AwaitForEventData(policyReceived, $"{PolicyReceivedEventName} {deviceData.DeviceId}",
                    AwaitForEventMaxLengthInSeconds: dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds,
                    AwaitForEventRetryIntervalInSeconds: dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);

                // The awaiter is resolved from the service provider on each call rather than held
                // in a field.
                var awaiter = serviceProvider.GetRequiredService<IEventAwaiter>();
                if (!await awaiter.AwaitForEventAsync(awaitForEventData, gracefulShutdownToken))
                {
                    return false;
                }
            }
            catch (TimeoutException)
            {
                // Setting the gate on timeout lets later checks for this device pass the wait
                // without delay.
                policyReceived.Set(); // In case of unprocessed policy, check device software state anyhow.
                logger.LogInformation("[{DeviceId}] Waiting for policies timeouted, will continue, policies received: {PolicyReceived}", deviceData.DeviceId, policyReceived.IsSet);
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Waiting for policies canceled, exiting");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Test-and-set for the running flag; callers must hold checkingForCurrentlyRunningVersionLock.
    /// The first sight of a device adds true and returns false, a true flag returns true, and a
    /// false flag becomes true and returns false.
    /// </summary>
    private bool IsSoftwareCheckCurrentlyRunningForDevice(DeviceData deviceData)
    {
        if (!deviceIdCurrentlyRunningCheckForVersion.TryGetValue(deviceData.DeviceId, out bool checkRunning))
        {
            deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, true); // <deviceId, check running = true>

            return false;
        }

        if (checkRunning)
        {
            logger.LogTrace("[{DeviceId:l}] is currently checking for version, ignoring", deviceData.DeviceId);

            return true;
        }

        deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = true;

        return false;
    }

    private bool TryApplyPolicyDrivenFirmwareVersionStatuses(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        TargetFirmwareInfo targetFirmwareInfo,
        ProcessedFirmwareVersionComparisonResult firmwareDecision)
    {
        // Returns false for non-policy sources so ApplyFirmwareVersionStatuses uses its generic
        // mapping.
        if (firmwareDecision.Source != TargetFirmwareSource.Policy)
        {
            return false;
        }

        HandleVersionsWithPolicies(
            deviceData: deviceData,
            statuses: statuses,
            targetVersion: targetFirmwareInfo.ImmediateTargetVersion,
            comparisonResult: firmwareDecision.ComparisonResult);

        return true;
    }

    /// <summary>
    /// Maps the comparison result for a policy target to warnings. Empty and Lower defer to the
    /// processor. Equal also removes OperationFailed and clears the device's postpone status, since
    /// the policy version is already installed.
    /// </summary>
    private void HandleVersionsWithPolicies(DeviceData deviceData, List<DFUWarning> statuses, string? targetVersion, VersionComparisonResult comparisonResult)
    {
        if (comparisonResult == VersionComparisonResult.Empty)
        {
            dfuAvailabilityWarningsProcessor.HandleFirmwareNotAvailable(deviceData.DeviceId, statuses);
        }
        else if (comparisonResult == VersionComparisonResult.Lower)
        {
            dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, targetVersion, statuses);
        }
        else if (comparisonResult == VersionComparisonResult.Equal)
        {
            dfuAvailabilityWarningsProcessor.HandleFirmwareVersionEqual(deviceData, targetVersion, statuses);
            statuses.Remove(DFUWarning.OperationFailed);
            TryClearPostponeStatusForDevice(deviceData.DeviceId);
        }
        else if (comparisonResult == VersionComparisonResult.Higher)
        {
            statuses.Add(DFUWarning.IsNewerFirmwareAvailable);
        }
        else if (comparisonResult == VersionComparisonResult.Error)
        {
            statuses.Add(DFUWarning.FirmwareNotAvailable);
        }
    }

    /// <summary>
    /// Zero-wait form: the new worker is dropped if one is already running for the device.
    /// </summary>
    private void TryStartDfuCheckNow(string deviceId)
    {
        TryStartDfuCheckNow(deviceId, TimeSpan.FromSeconds(0));
    }

    private void TryStartDfuCheckNow(string deviceId, TimeSpan maxWaitTime)
    {
        // Unknown devices start no worker; the worker task is tracked but not awaited.
        if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out _))
        {
            tasksTracker.Add(RunDfuCheckWorkerAsync(deviceId, maxWaitTime));
        }
    }

    /// <summary>
    /// Optionally re-checks requirements, returning false if the device is gone or any warning
    /// remains, then publishes one request. useLatest takes precedence over scheduleCustomFileDfu,
    /// and otherwise a CustomUrl request is sent. Only the Latest request sets RecheckEveryDay. It
    /// returns true whenever a request is published.
    /// </summary>
    private async Task<bool> TryScheduleDfuAsync(bool useLatest, string deviceId, string version = "", string archiveUrl = "",
        bool policyRequested = true, bool silentUpdate = false, bool checkDfuAvailability = false, bool scheduleCustomFileDfu = false)
    {
        if (checkDfuAvailability)
        {
            if (!DfuAvailabilityDevicesData.TryGetValue(deviceId, out DeviceData? currentDeviceData))
            {
                logger.LogWarning("[{DeviceId}] Device not in dictionary while checking if we can schedule DFU", deviceId);
                return false;
            }

            var statuses = new List<DFUWarning>();
            if (!await DfuRequirementsMetAsync(currentDeviceData, statuses))
            {
                logger.LogWarning("[{DeviceId}] Can't schedule DFU for device, statuses: {Statuses}", deviceId, string.Join(", ", statuses));
                return false;
            }
        }

        if (useLatest)
        {
            // Latest requests carry no version or file; each request gets a fresh ID.
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.Latest,
                DeviceId = deviceId,
                PolicyRequested = policyRequested,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate,
            });
        }
        else if (scheduleCustomFileDfu)
        {
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.CustomFile, //Our FW Dfu is saved as a custom file on the device
                DeviceId = deviceId,
                FirmwareVersion = version,
                FirmwareFile = archiveUrl,
                PolicyRequested = policyRequested,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate,
            });
        }
        else
        {
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.CustomUrl,
                DeviceId = deviceId,
                FirmwareVersion = version,
                FirmwareUrl = archiveUrl,
                PolicyRequested = policyRequested,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate,
            });
        }

        return true;
    }

    /// <summary>
    /// Continues a stepped upgrade after one step succeeds. With no target, or no further stepped
    /// versions, or an excluded product ID, it publishes SteppedUpgradesTerminated. Otherwise it
    /// schedules the first remaining stepped version as a CustomUrl DFU, with policyRequested taken
    /// from IsExplicitVersion.
    /// </summary>
    private async Task HandleDfuStepSucceededAsync(DfuStepSucceeded checkForSteppedInfo)
    {
        var targetVersion = checkForSteppedInfo.TargetVersion;

        if (string.IsNullOrEmpty(targetVersion))
        {
            subscription.Publish(new SteppedUpgradesTerminated
            {
                DeviceId = checkForSteppedInfo.DeviceId
            });

            return;
        }

        // The final false argument is passed through unchanged to the firmware getter.
        var steppedVersionsInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(checkForSteppedInfo.Pid, checkForSteppedInfo.CurrentVersion, targetVersion, false);
        if (steppedVersionsInfo is not null && steppedVersionsInfo.SteppedVersionList?.Count > 0 && steppedVersionsInfo is not null)
        {
            // Product IDs in PidsToIgnoreImplicitPolicy never get the next step scheduled; they
            // fall through to termination.
            if (!ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(checkForSteppedInfo.Pid)) //DS-3075 - No auto-update for VALNENEX Camera Pro
            {
                // The requirement check is skipped because the device is in the middle of a
                // stepped upgrade. The list's first entry is the next step, and an empty string is
                // the fallback.
                tasksTracker.Add(TryScheduleDfuAsync(useLatest: false, checkForSteppedInfo.DeviceId, steppedVersionsInfo?.SteppedVersionList?.FirstOrDefault("") ?? "", steppedVersionsInfo?.Url ?? "",
                                                     policyRequested: checkForSteppedInfo.IsExplicitVersion, silentUpdate: false, checkDfuAvailability: false));
                return;
            }
        }

        subscription.Publish(new SteppedUpgradesTerminated
        {
            DeviceId = checkForSteppedInfo.DeviceId
        });
    }
}
