/*
 * Connects the message bus to the device layer in both directions. The constructor maps each
 * incoming request event to a handler, and InitializeAsync hooks repository and device-library
 * callbacks that turn hardware changes into bus events. It also starts loading the library as a
 * tracked background task. Most request handlers look up the attached device by id, call it, and
 * publish either a result event or an error event. The locked-settings storage is shared state: it
 * is read on attach, checked and changed on setting updates, and replayed after a factory reset or
 * a clear. Shutdown removes the repository and library subscriptions and then disposes the
 * repository.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Events.Events.CallControl;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Logging;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceSettings = LensControlService.Utilities.DeviceSettings;
using DeviceSettingUpdated = LensControlService.Events.Devices.Settings.DeviceSettingUpdated;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.Devices;

/// <summary>
/// Runs as a background service on top of EventHandlingBackgroundService, which supplies
/// subscription, logger, tasksTracker and gracefulShutdownToken used throughout.
/// </summary>
public sealed class DevicesBackgroundService : EventHandlingBackgroundService
{
    private readonly IDeviceLibrary deviceLibrary;
    private readonly IDevicesRepository devicesRepository;
    private readonly ILockedSettingsStorage lockedSettingsStorage;
    private readonly ILogFileCompressor logFileCompressor;
    /// <summary>
    /// Setting names in this set are ignored by HandleGetDeviceSettingAsync: it returns before
    /// logging, reading or publishing anything, so requests for them get no reply event.
    /// </summary>
    private readonly FrozenSet<string> excludedDeviceSettings = DeviceSettings.ExcludedDeviceSettingsFromJsonOperations.ToFrozenSet();
    /// <summary>
    /// Set to true only after deviceLibrary.Initialize returns, and reset to false if any later
    /// loading step fails. It is volatile because the resume handler reads it on a different thread
    /// from the loading task.
    /// </summary>
    private volatile bool isDeviceLibraryInitialized;

    /// <summary>
    /// Holds keys of the form "deviceId:settingName" for reads in progress.
    /// HandleGetDeviceSettingAsync registers a key before reading and releases it after, so a
    /// second read of the same setting while the first is running is dropped.
    /// </summary>
    private readonly MultipleRequestsLimiter multipleRequestsLimiter = new();

    public DevicesBackgroundService(
        ILogger<DevicesBackgroundService> logger,
        IBus eventBus,
        IDeviceLibrary deviceLibrary,
        IDevicesRepository devicesRepository,
        ILogFileCompressor logFileCompressor,
        ILockedSettingsStorage lockedSettingsStorage)
        : base(logger, nameof(DevicesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
    {
        this.deviceLibrary = deviceLibrary;
        this.devicesRepository = devicesRepository;
        this.logFileCompressor = logFileCompressor;
        this.lockedSettingsStorage = lockedSettingsStorage;

        // Each request event type maps to one handler. Blocking registrations take synchronous
        // handlers and non-blocking ones take Task-returning handlers.
        subscription.RegisterNonBlocking<DeviceSettingsRequested>(HandleGetDeviceSettingsAsync);
        subscription.RegisterNonBlocking<DisplayFirmwareUpdateCheckRequested>(HandleDisplayFirmwareUpdateCheckAsync);
        subscription.RegisterNonBlocking<DisplayFirmwareUpdateExecutionRequested>(HandleDisplayFirmwareUpdateRequestAsync);
        subscription.RegisterNonBlocking<DeviceSettingUpdateRequested>(HandleUpdateDeviceSettingAsync);
        subscription.RegisterBlocking<DeviceRebootRequested>(HandleDeviceRebootRequested);
        subscription.RegisterBlocking<DeviceResetRequested>(HandleDeviceResetRequested);
        subscription.RegisterNonBlocking<DeviceSnapshotRequested>(HandleDeviceSnapshotRequestedAsync);
        subscription.RegisterNonBlocking<DeviceSettingValueRequested>(HandleGetDeviceSettingAsync);
        subscription.RegisterNonBlocking<DfuStatusChanged>(HandleDfuStatusChangedAsync);
        subscription.RegisterNonBlocking<DeviceListCleanupRequested>(HandleRequestDeviceListCleanupAsync);
        subscription.RegisterNonBlocking<DeviceRemovalRequested>(HandleDeviceRemovalAsync);
        subscription.RegisterBlocking<DeviceStuckInDfu>(HandleDeviceStuckInDfu);
        subscription.RegisterBlocking<SetPrimaryDeviceRequested>(HandleSetPrimaryDeviceRequested);
        subscription.RegisterBlocking<GetPrimaryDeviceRequested>(HandleGetPrimaryDeviceRequested);
        subscription.RegisterBlocking<AERSSettingsReceived>(HandleSendAERSSettings);
        subscription.RegisterNonBlocking<DeviceStatusUpdate>(HandleDeviceStatusUpdateAsync);
        subscription.RegisterNonBlocking<Events.Events.DeviceSettingPossibleValuesUpdateRequested>(HandleDeviceSettingPossibleValuesUpdateRequestedAsync);
        subscription.RegisterBlocking<ClearLockedSettings>(HandleClearLockedSettings);
        subscription.RegisterBlocking<MachineHasResumedFromSleep>(HandleMachineHasResumedFromSleep);
        subscription.RegisterNonBlocking<DeviceNameUpdateRequested>(HandleDeviceNameUpdateRequestedAsync);
        subscription.RegisterBlocking<CallStateUpdated>(HandleCallStateUpdatedForDevice);
        subscription.RegisterNonBlocking<RequestMIRIVOLogs>(HandleRequestMIRIVOLogsAsync);
        subscription.RegisterNonBlocking<RemoveFromPrevConnectedStatusChanged>(HandleRemoveFromPrevConnectedStatusChanged);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // The handlers are attached before BeginInitialization is called, so any event the
        // repository raises once it starts already has a handler.
        devicesRepository.DevicesEnumerated += HandleDevicesEnumerated;
        devicesRepository.DeviceAttached += HandleDeviceAttached;
        devicesRepository.DeviceUpdated += HandleDeviceUpdated;
        devicesRepository.DeviceDetached += HandleDeviceDetached;
        devicesRepository.DeviceManagedDfuStatusChanged += HandleDeviceManagedDfuStatusChanged;
        devicesRepository.DeviceSettingChanged += HandleDeviceSettingChanged;
        devicesRepository.HistoricalDeviceRemoved += HandleHistoricalDeviceRemoved;
        devicesRepository.HistoricalDevicesLoaded += HandleHistoricalDevicesLoaded;
        deviceLibrary.CallControlEventReceived += HandleCallControl;
        devicesRepository.BeginInitialization();

        // The load is not awaited, so InitializeAsync returns at once. The tracked task keeps
        // running while ProcessNotificationsAsync processes notifications, until the token is
        // cancelled.
        tasksTracker.Add(LoadDeviceLibraryAsync(gracefulShutdownToken));

        // Only completes the async method; all real work was handed to the tracked task above.
        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Removes the same handlers that InitializeAsync added, then disposes the repository, so
        // no callback can reach this service after shutdown.
        deviceLibrary.CallControlEventReceived -= HandleCallControl;
        devicesRepository.DevicesEnumerated -= HandleDevicesEnumerated;
        devicesRepository.DeviceAttached -= HandleDeviceAttached;
        devicesRepository.DeviceUpdated -= HandleDeviceUpdated;
        devicesRepository.DeviceDetached -= HandleDeviceDetached;
        devicesRepository.DeviceManagedDfuStatusChanged -= HandleDeviceManagedDfuStatusChanged;
        devicesRepository.DeviceSettingChanged -= HandleDeviceSettingChanged;
        devicesRepository.HistoricalDeviceRemoved -= HandleHistoricalDeviceRemoved;
        devicesRepository.HistoricalDevicesLoaded -= HandleHistoricalDevicesLoaded;
        devicesRepository.Dispose();
    }

    /// <summary>
    /// Turns a JSON notification payload into bus event T using the shared deserialize options. A
    /// payload that deserializes to null, such as the literal null, is dropped without publishing.
    /// Malformed JSON throws back to HandleCallControl's caller.
    /// </summary>
    private void PublishCallControlEvent<T>(string notificationParams) where T : IEvent
    {
        var deserializedEvent = JsonSerializer.Deserialize<T>(notificationParams, DefaultJsonOptions.Deserialize);
        if (deserializedEvent is not null)
        {
            subscription.Publish(deserializedEvent);
        }
    }

    /// <summary>
    /// Chooses the bus event type from the library's notification name and republishes the payload
    /// as that type. Any notification name not listed here falls through the switch and is ignored.
    /// </summary>
    private void HandleCallControl(BusCallControlCommands notificationName, string notificationParams)
    {
        switch (notificationName)
        {
            case BusCallControlCommands.BusCallControlPrimaryDeviceUpdated:
                PublishCallControlEvent<Events.NewPrimaryDeviceSet>(notificationParams);
                break;
            case BusCallControlCommands.BusCallControlTwaEventOccurred:
                PublishCallControlEvent<TwaEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.BusCallControlAcousticIncidentOccurred:
                PublishCallControlEvent<AcousticIncidentOccurred>(notificationParams);
                break;
            case BusCallControlCommands.BusCallControlCallStateUpdated:
                PublishCallControlEvent<CallStateUpdated>(notificationParams);
                break;
            case BusCallControlCommands.BusCallControlLinkQualityEventOccurred:
                PublishCallControlEvent<LinkQualityEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.BusCallControlConversationAnalyticsEventOccurred:
                PublishCallControlEvent<ConversationAnalyticsEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.BusCallControlSoftphoneInCallUpdated:
                PublishCallControlEvent<SoftphoneInCallUpdated>(notificationParams);
                break;
        }
    }

    /// <summary>
    /// Links the call in a CallStateUpdated event to a device by matching the event's DeviceId, a
    /// bus path, against each attached device's primary or USB bus id.
    /// </summary>
    private void HandleCallStateUpdatedForDevice(CallStateUpdated callStateUpdated)
    {
        var busPath = callStateUpdated.DeviceId;
        var device = devicesRepository.GetAttachedDevices().FirstOrDefault(d => d.PrimaryConnectionBusDeviceId == busPath || d.UsbConnectionBusDeviceId == busPath);
        if (device is null)
        {
            logger.LogWarning("Received CallStateUpdated event for device with bus path {BusPath}, but no attached device was found with matching PrimaryConnectionBusDeviceId or UsbConnectionBusDeviceId.", busPath);
            return;
        }

        // ActiveCallId keeps the event's call id only when Name is Created or Active and not at or
        // beyond Disconnecting. Every other state clears it to an empty string.
        if (callStateUpdated.Name is not (CallStateName.Created or CallStateName.Active) || callStateUpdated.Name >= CallStateName.Disconnecting)
        {
            device.ActiveCallId = "";
        }
        else
        {
            device.ActiveCallId = callStateUpdated.CallId;
        }
    }

    /// <summary>
    /// Announces a new device, restores its lock markers and starts reading its metadata. Any
    /// exception is logged and not rethrown, so a failing device does not break the repository
    /// callback that raised the attach.
    /// </summary>
    private void HandleDeviceAttached(IAttachedDevice device)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            logger.LogDebug("[{DeviceId}] Attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

            subscription.Publish(new DeviceAttached { Properties = device.Properties });

            // Locks are stored per device id, so a device that is plugged in again gets back the
            // locks set before it was detached.
            var lockedSettings = lockedSettingsStorage.GetLockedSettings(device.DeviceId);
            if (lockedSettings.Count > 0)
            {
                foreach (var lockedSetting in lockedSettings)
                {
                    // Each stored lock marks that setting UnmanagedByDfu on the device. These
                    // tasks are not awaited, so the metadata read started below may run at the
                    // same time as them.
                    _ = device.AddSettingMetadataStatusAsync(lockedSetting.SettingName, SettingStatus.UnmanagedByDfu, gracefulShutdownToken);
                }
            }

            StartReadingDeviceSettings(device);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Attaching device failed", device.DeviceId);
        }
    }

    /// <summary>
    /// Publishes the device's new properties and reads its settings metadata again, since an update
    /// can change which settings the device reports.
    /// </summary>
    private void HandleDeviceUpdated(IAttachedDevice device)
    {
        logger.LogInformation("[{DeviceId}] Updated \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
        logger.LogDebug("[{DeviceId}] Updated {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

        PublishDeviceUpdated(device);
        StartReadingDeviceSettings(device);
    }

    /// <summary>
    /// Converts a device-managed firmware status callback into bus events. An available update
    /// becomes DisplayManagerFirmwareUpdateAvailable, and both status states become
    /// DisplayManagerFirmwareUpdateStatus. Any other state is only logged.
    /// </summary>
    public void HandleDeviceManagedDfuStatusChanged(IAttachedDevice device, DeviceManagedDFUStatus dfuStatus)
    {
        logger.LogInformation("[{DeviceId}] device dfu status {DfuStatus}", device.DeviceId, dfuStatus);

        switch (dfuStatus.State)
        {
            case DeviceDFUState.DeviceDfuUpdateAvailable:
                // A missing version is sent as an empty string, so subscribers never receive a
                // null FirmwareVersion.
                var version = dfuStatus.Version ?? "";
                logger.LogDebug("[{LogDeviceId:l}] Firmware update available: {Version}", device.DeviceId, version);
                subscription.Publish(new DisplayManagerFirmwareUpdateAvailable { DeviceId = device.DeviceId, FirmwareVersion = version });
                break;
            case DeviceDFUState.DeviceDfuStatusUpdate or DeviceDFUState.DeviceDfuStatus:
                logger.LogInformation("[{LogDeviceId:l}] Firmware update type {Type}, Success:{Status}.", device.DeviceId, dfuStatus.State, dfuStatus.Success);
                subscription.Publish(new DisplayManagerFirmwareUpdateStatus { DeviceId = device.DeviceId, State = dfuStatus.State, Success = dfuStatus.Success, FirmwareVersion = dfuStatus.Version ?? "" });
                break;
            default:
                logger.LogWarning("[{LogDeviceId:l}] Received unrecognized dfu status notification of type: {Type}.", device.DeviceId, dfuStatus.State);
                break;
        }
    }

    /// <summary>
    /// Forwards a value the device pushed by itself. IsLiveUpdate is true here;
    /// HandleGetDeviceSettingAsync publishes the same event type without setting it, so subscribers
    /// can tell pushed changes from requested reads.
    /// </summary>
    private void HandleDeviceSettingChanged(IAttachedDevice device, Setting setting)
    {
        logger.LogDebug("[{DeviceId}] Setting \"{SettingName}\" changed to \"{Setting}\"", device.DeviceId, setting.Name, setting);

        subscription.Publish(new DeviceSettingValueRead
        {
            DeviceId = device.DeviceId,
            Setting = setting,
            IsLiveUpdate = true,
        });
    }

    private void HandleDeviceDetached(IAttachedDevice device)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Detached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);

            // Removes every cache entry whose key's first item is this device id. The keys are
            // copied into a list before TryRemove, so the removal loop runs over a fixed snapshot.
            DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache.Where(x => x.Key.Item1 == device.DeviceId).Select(x => x.Key).ToList().ForEach(x => DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache.TryRemove(x, out _));
            subscription.Publish(new DeviceDetached { Properties = device.Properties });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Detaching device failed", device.DeviceId);
        }
    }

    private void HandleHistoricalDeviceRemoved(IDevice device)
    {
        logger.LogInformation("[{DeviceId}] Removed historical device", device.DeviceId);
        subscription.Publish(new HistoricalDeviceRemoved { DeviceId = device.DeviceId });
    }

    /// <summary>
    /// The publish task is discarded, so this callback returns at once while the device list is
    /// fetched and published in the background.
    /// </summary>
    private void HandleHistoricalDevicesLoaded()
    {
        _ = PublishDevicesEnumeratedAsync();
    }

    /// <summary>
    /// Moves an attached device through a scheduled DFU. Software components are skipped. Preparing
    /// calls PrepareBeforeDfu and then PrepareForDfu in ProcessDfuStatus. Release states call
    /// ReleaseFromDfu, and a detach that was held back during DFU is finished only after that
    /// release.
    /// </summary>
    public async Task HandleDfuStatusChangedAsync(DfuStatusChanged dfuStatusChanged)
    {
        if (ShouldSkipSoftwareComponent(dfuStatusChanged.DeviceId)) { return; }

        try
        {
            // Throws ArgumentException when no attached device has this id; the first catch below
            // handles that case as "not found".
            var device = devicesRepository.GetAttachedDevice(dfuStatusChanged.DeviceId);

            // PrepareBeforeDfu runs and is published before ProcessDfuStatus calls PrepareForDfu,
            // so clients see the device's pre-DFU state first.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Preparing)
            {
                device.PrepareBeforeDfu();
                PublishDeviceUpdated(device);
            }

            // True only when the device was released from DFU. It decides below whether a blocked
            // detach is completed.
            var shouldFinalizeDetach = ProcessDfuStatus(device, dfuStatusChanged);

            // Example: a Running status for a device in StuckDfuMode means the update started
            // after all, so the device moves from stuck to regular DFU and the change is
            // published.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Running && device.State == DeviceState.StuckDfuMode)
            {
                device.StuckInDfuRecoveredToDfu();
                PublishDeviceUpdated(device);
            }

            // Running updates are not republished here; only the stuck-to-DFU change above
            // publishes during Running.
            if (dfuStatusChanged.ScheduleStatus != DfuStatus.Running)
            {
                PublishDeviceUpdatedIfNotBluetooth(device);
            }

            // The repository held back this device's detach while it was in DFU. Now that it has
            // been released, the detach is finished.
            if (shouldFinalizeDetach && device.DetachWasBlocked)
            {
                await devicesRepository.FinalizeDetachDeviceAsync(device);
            }
        }
        catch (ArgumentException ex)
        {
            // Usually means the device id was not found among attached devices.
            logger.LogError(ex, "[{DeviceId}] Not found during DFU status change", dfuStatusChanged.DeviceId);

            // For Preparing, the DFU flow is told that preparation failed, so the request does not
            // wait for a device that is gone.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Preparing)
            {
                HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, dfuStatusChanged.DeviceId, ex);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to handle DFU status change", dfuStatusChanged.DeviceId);
        }
    }

    /// <summary>
    /// Returns true when ReleaseFromDfu ran. Example: Failed with FailedToStartStatus equal to
    /// DfuFailedToStarted releases nothing and returns false, while Failed with any other
    /// FailedToStartStatus, or Scheduled, Completed, Cancelled or Expired, releases the device and
    /// returns true.
    /// </summary>
    private bool ProcessDfuStatus(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        var shouldFinalizeDetach = false;

        if (dfuStatusChanged.ScheduleStatus == DfuStatus.Preparing)
        {
            HandlePreparingDevice(device, dfuStatusChanged);
        }
        else if (dfuStatusChanged.ScheduleStatus is DfuStatus.Scheduled or DfuStatus.Completed or DfuStatus.Cancelled or DfuStatus.Expired || (dfuStatusChanged.ScheduleStatus == DfuStatus.Failed && dfuStatusChanged.FailedToStartStatus != DfuFailedToStartEvents.DfuFailedToStarted))
        {
            // Handle release from DFU
            HandleReleasingDevice(device, dfuStatusChanged);
            // Reached only if HandleReleasingDevice did not throw, so a failed release never leads
            // to a finalized detach.
            shouldFinalizeDetach = true;
        }
        // Else could be if the schedule status is 'Running', which can be safely ignored
        return shouldFinalizeDetach;
    }

    /// <summary>
    /// The exception is rethrown after logging so that HandleDfuStatusChangedAsync stops before
    /// publishing or finalizing a detach for a device that was not released.
    /// </summary>
    private void HandleReleasingDevice(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        try
        {
            device.ReleaseFromDfu();
            logger.LogInformation("[{DeviceId}] Released from DFU, switched state back to \"Online\" while awaiting restart", dfuStatusChanged.DeviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to release from DFU", dfuStatusChanged.DeviceId);
            throw;
        }
    }

    /// <summary>
    /// Sends two events for one failure: PreparingForDfuFailed tied to the DFU request id, and a
    /// general DeviceNotFound error. The error's message prefers the inner exception's message when
    /// there is one.
    /// </summary>
    private void HandlePreparingDeviceFailed(Guid dfuRequestId, string deviceId, Exception ex)
    {
        subscription.Publish(new PreparingForDfuFailed() { DfuRequestId = dfuRequestId, DeviceId = deviceId });

        subscription.Publish(new ErrorOccurred
        {
            Source = ErrorSource.Device,
            Code = ErrorCode.DeviceNotFound,
            Message = ex.InnerException?.Message ?? ex.Message
        });
    }

    /// <summary>
    /// On failure, publishes the preparation-failed events first and then rethrows, so the outer
    /// handler also stops the rest of the status processing.
    /// </summary>
    private void HandlePreparingDevice(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        logger.LogInformation("[{DeviceId}] Starting device preparation for DFU. DfuProtocol: {DfuProtocol}, CurrentState: {CurrentState}, DfuRequestId: {DfuRequestId}",
            dfuStatusChanged.DeviceId, device.DfuProtocol, device.State, dfuStatusChanged.DfuRequestId);

        try
        {
            device.PrepareForDfu();
            logger.LogInformation("[{DeviceId}] Prepared for DFU. Protocol: {DfuProtocol}. Note: For DfuExclusiveMode devices, waiting for native library (ValnenexBus) to send device state change notification to 'DfuMode'.", dfuStatusChanged.DeviceId, device.DfuProtocol);
        }
        catch (Exception ex)
        {
            HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, device.DeviceId, ex);
            logger.LogError(ex, "[{DeviceId}] Failed to prepare for DFU (Protocol: {DfuProtocol}), switching DFU status to \"Failed\"", dfuStatusChanged.DeviceId, device.DfuProtocol);
            throw;
        }
    }

    /// <summary>
    /// Skips DeviceUpdated for devices whose DFU protocol is Bluetooth; every other protocol
    /// publishes it.
    /// </summary>
    private void PublishDeviceUpdatedIfNotBluetooth(IAttachedDevice device)
    {
        if (device.Properties.DfuProtocol != DeviceDfuProtocol.Bluetooth)
        {
            PublishDeviceUpdated(device);
        }
    }

    /// <summary>
    /// Runs the library startup in order: Initialize, list the loaded libraries, publish
    /// DeviceLibraryLoaded for the bus library, then process notifications until cancelled. Any
    /// failure, including an empty bus library version, clears the initialized flag and is rethrown
    /// wrapped as "Could not load device library".
    /// </summary>
    private async Task LoadDeviceLibraryAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            deviceLibrary.Initialize();
            // The flag is set before the libraries are listed, so resume-from-sleep re-enumeration
            // can run as soon as Initialize has returned.
            isDeviceLibraryInitialized = true;

            var data = await deviceLibrary.GetAllLibrariesAsync(cancellationToken);

            foreach (var datum in data)
            {
                logger.LogInformation("Loaded Library: {Name}, Version: {Version}", datum.LibraryName, datum.LibraryVersion);

                // Only the entry with exactly this name produces DeviceLibraryLoaded; all other
                // libraries are only logged.
                if (datum.LibraryName == "ValnenexBus")
                {
                    if (string.IsNullOrWhiteSpace(datum.LibraryVersion))
                    {
                        throw new Exception("ValnenexBus Library version is empty");
                    }

                    subscription.Publish(new DeviceLibraryLoaded { Version = datum.LibraryVersion });
                }
            }

            logger.LogInformation("Starting processing notifications");
            // This await lasts as long as notifications are processed, which keeps the tracked
            // task alive for the lifetime of the service.
            await deviceLibrary.ProcessNotificationsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            isDeviceLibraryInitialized = false;
            throw new Exception("Could not load device library", ex);
        }
    }

    /// <summary>
    /// Re-enumeration is skipped until the library is initialized, and also after a failed load has
    /// cleared the flag. Errors from ReEnumerateDevices are logged and not rethrown.
    /// </summary>
    private void HandleMachineHasResumedFromSleep(MachineHasResumedFromSleep resumed)
    {
        if (!isDeviceLibraryInitialized)
        {
            logger.LogDebug("Skipping device re-enumeration on resume because device library is not initialized yet.");
            return;
        }

        try
        {
            logger.LogInformation("Machine resumed from sleep. Triggering device re-enumeration.");
            deviceLibrary.ReEnumerateDevices();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to re-enumerate devices after machine resumed from sleep.");
        }
    }

    /// <summary>
    /// Historical devices are only logged. Each attached device in the enumeration goes through the
    /// same path as a new attach: an attach event, lock markers and a metadata read.
    /// </summary>
    private void HandleDevicesEnumerated(IEnumerable<IAttachedDevice> devices)
    {
        foreach (var device in devicesRepository.GetHistoricalDevices())
        {
            logger.LogInformation("[{DeviceId}] Found historical \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            logger.LogDebug("[{DeviceId}] Found historical {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));
        }

        foreach (var device in devices)
        {
            logger.LogInformation("[{DeviceId}] Found attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            logger.LogDebug("[{DeviceId}] Found attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

            HandleDeviceAttached(device);

            StartReadingDeviceSettings(device);
        }
    }

    /// <summary>
    /// Fetches the device properties from the repository, logs them serialized, and publishes them
    /// as one DevicesEnumerated event. Both callers discard the returned task.
    /// </summary>
    private async Task PublishDevicesEnumeratedAsync()
    {
        var deviceProperties = await devicesRepository
            .GetAllDevicesPropertiesAsync(gracefulShutdownToken);

        var devicesEnumerated = new DevicesEnumerated
        {
            DevicesProperties = deviceProperties
        };

        logger.LogDebug("Devices have been listed: {DevicesEnumerated}", JsonSerializer.Serialize(devicesEnumerated, DefaultJsonOptions.SerializeForLogs));
        subscription.Publish(devicesEnumerated);
    }

    /// <summary>
    /// Reads every setting value of one device and publishes them together in one
    /// DeviceSettingsRead event. Any exception, including an unknown device, is logged and nothing
    /// is published.
    /// </summary>
    private async Task HandleGetDeviceSettingsAsync(DeviceSettingsRequested incomingEvent)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Reading all settings", incomingEvent.DeviceId);

            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            // A device in DFU mode is not read, and no event is published for this request.
            if (device.State == DeviceState.DfuMode)
            {
                logger.LogInformation("[{DeviceId}] Skipping reading all settings because device is in DFU mode", incomingEvent.DeviceId);
                return;
            }

            ImmutableList<Setting> deviceSettings;
            // Devices that support bulk reading return all values in one call. Others are read one
            // setting at a time from their metadata list.
            if (device.SupportsBulkSettingsReading)
            {
                using var getAllSettingsPerformance = new PerformanceLogger(logger, "Get all settings for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId);
                deviceSettings = [.. await device.GetSettingsAsync(gracefulShutdownToken)];
            }
            else
            {
                using var getSettingsWithoutBulkPerformance = new PerformanceLogger(logger, "Get all settings without bulk reading for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId);

                var settings = await device.GetSettingsMetadataAsync(gracefulShutdownToken);
                var settingsWithValues = new List<Setting>();

                // A setting that fails to read is logged and skipped, so the result can be shorter
                // than the metadata. Example: 10 metadata entries with 2 failed reads give 8
                // settings.
                foreach (var setting in settings)
                {
                    try
                    {
                        var value = await device.GetSettingAsync(setting.Name, gracefulShutdownToken);
                        settingsWithValues.Add(value);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "[{DeviceId}] Failed to read setting during all settings reading. Failed to read {Name}", incomingEvent.DeviceId, setting.Name);
                    }
                }

                // Relationships are applied once all values have been read, since they may depend
                // on several settings at once.
                settingsWithValues = await device.ApplySettingRelationshipsAsync(settingsWithValues);

                deviceSettings = [.. settingsWithValues];
            }

            subscription.Publish(new DeviceSettingsRead
            {
                DeviceId = incomingEvent.DeviceId,
                SerialNumber = device.SerialNumber,
                Settings = deviceSettings,
                LensDeviceId = device.LensDeviceId,
            });

            logger.LogInformation("[{DeviceId}] Read {SettingsCount} settings values", device.DeviceId, deviceSettings.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to read all settings", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Only DisplayManager devices are checked; for any other device type the request does nothing
    /// and publishes nothing.
    /// </summary>
    private async Task HandleDisplayFirmwareUpdateCheckAsync(DisplayFirmwareUpdateCheckRequested incomingEvent)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Handling Firmware update check", incomingEvent.DeviceId);
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            if (device.DeviceType == DeviceType.DisplayManager)
            {
                string firmwareUpdate;

                using (new PerformanceLogger(logger, "Check firmware update for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId))
                {
                    firmwareUpdate = await device.CheckFirmwareUpdateAsync(gracefulShutdownToken);
                }

                // A null or empty result means no update is available, so only a log line is
                // written in that case.
                if (!string.IsNullOrEmpty(firmwareUpdate))
                {
                    subscription.Publish(new DisplayManagerFirmwareUpdateAvailable { DeviceId = device.DeviceId, FirmwareVersion = firmwareUpdate });
                    logger.LogInformation("[{DeviceId}] Read firmware update version: {Version}", device.DeviceId, firmwareUpdate);
                }
                else
                {
                    logger.LogInformation("[{DeviceId}] No firmware update available", device.DeviceId);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to read firmware update", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Only DisplayManager devices get the request. The bool result only picks between an
    /// information log and a warning; no event is published.
    /// </summary>
    private async Task HandleDisplayFirmwareUpdateRequestAsync(DisplayFirmwareUpdateExecutionRequested incomingEvent)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] handle firmware update request", incomingEvent.DeviceId);
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            if (device.DeviceType == DeviceType.DisplayManager)
            {
                bool updateTriggered;

                using (new PerformanceLogger(logger, "Send firmware update for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId))
                {
                    updateTriggered = await device.RequestFirmwareUpdateAsync(gracefulShutdownToken);
                }

                if (updateTriggered)
                {
                    logger.LogInformation("[{DeviceId}] Firmware update has triggered", device.DeviceId);
                }
                else
                {
                    logger.LogWarning("[{DeviceId}] Firmware update request failed", device.DeviceId);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to request firmware update", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// LockSetting is a nullable bool with three outcomes: true stores the lock and marks the
    /// setting UnmanagedByDfu, false removes both, and null leaves the lock state as it is.
    /// </summary>
    private void UpdateLockedSettingDictionary(DeviceSettingUpdateRequested incomingEvent)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            Task? updateTask = null;

            if (incomingEvent.LockSetting == true)
            {
                lockedSettingsStorage.SetLockedSetting(incomingEvent.DeviceId, incomingEvent.SettingName, incomingEvent.SettingValue);
                updateTask = device.AddSettingMetadataStatusAsync(incomingEvent.SettingName, SettingStatus.UnmanagedByDfu, gracefulShutdownToken);
                logger.LogDebug("[{DeviceId}] Locked setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
            }
            else if (incomingEvent.LockSetting == false)
            {
                lockedSettingsStorage.RemoveLockedSetting(incomingEvent.DeviceId, incomingEvent.SettingName);
                updateTask = device.RemoveSettingMetadataStatusAsync(incomingEvent.SettingName, SettingStatus.UnmanagedByDfu, gracefulShutdownToken);
                logger.LogDebug("[{DeviceId}] Unlocked setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
            }

            if (updateTask is not null)
            {
                // The metadata change is awaited in the background, so the setting update does not
                // wait for the metadata to be refreshed.
                _ = RefreshMetadataAfterPolicyStatusUpdateAsync(device, incomingEvent, updateTask);
            }
        }
        catch (Exception ex)
        {
            // Failures here, such as an unknown device, are logged as warnings and do not stop the
            // update that called this method.
            logger.LogWarning(ex, "[{DeviceId}] Failed to apply setting metadata override for {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
        }
    }

    /// <summary>
    /// Reads the metadata again only after the status change has completed, so the published
    /// metadata includes the new UnmanagedByDfu marker.
    /// </summary>
    private async Task RefreshMetadataAfterPolicyStatusUpdateAsync(IAttachedDevice device, DeviceSettingUpdateRequested incomingEvent, Task updateTask)
    {
        try
        {
            await updateTask;
            StartReadingDeviceSettings(device);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[{DeviceId}] Failed to update setting metadata override for {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
        }
    }

    /// <summary>
    /// Only requests whose Source is User can be refused, so other sources, such as policy or a
    /// replay, may write locked settings. The compound mute-reminder name is treated as locked by
    /// its own flag in storage.
    /// </summary>
    private bool CheckIfSettingIsLocked(DeviceSettingUpdateRequested incomingEvent)
    {
        if (incomingEvent.Source != UpdateRequestSource.User)
        {
            return false;
        }

        if (lockedSettingsStorage.IsLocked(incomingEvent.DeviceId, incomingEvent.SettingName))
        {
            return true;
        }

        return incomingEvent.SettingName == "Mute Reminder Compound"
               && lockedSettingsStorage.IsMuteReminderCompoundLocked(incomingEvent.DeviceId);
    }

    /// <summary>
    /// Writes one setting value and always publishes a DeviceSettingUpdated reply, with Status true
    /// on success or false with the error. The lock state is updated before the check, so the check
    /// sees the request's own LockSetting value.
    /// </summary>
    private async Task HandleUpdateDeviceSettingAsync(DeviceSettingUpdateRequested incomingEvent)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Updating setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);

            // Example: a User request with LockSetting false removes the lock and then passes the
            // check, while a User request with LockSetting true stores the lock and is then
            // refused by the check.
            UpdateLockedSettingDictionary(incomingEvent);
            if (CheckIfSettingIsLocked(incomingEvent))
            {
                throw new Exception($"Unable to modify {incomingEvent.SettingName} on device {incomingEvent.DeviceId}, setting is locked by policy.");
            }

            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            // With no plain value, no compound value and AutoMode off, the current value is read
            // and written back unchanged.
            var value = (incomingEvent.SettingValue == null && incomingEvent.SettingValueCompound == null && !incomingEvent.AutoMode)
                ? device.GetSettingAsync(incomingEvent.SettingName, gracefulShutdownToken).Result.Value
                : incomingEvent.SettingValue;

            await device.SetSettingAsync(incomingEvent.SettingName, value, incomingEvent.SettingValueCompound, incomingEvent.AutoMode, gracefulShutdownToken);

            // Only the two mute-reminder settings trigger this step, which republishes the
            // compound view built from them.
            await SendMuteReminderCompoundOnLockedRefresh(device, incomingEvent.DeviceId, incomingEvent.SettingName);

            subscription.Publish(new DeviceSettingUpdated { DeviceId = incomingEvent.DeviceId, SettingName = incomingEvent.SettingName, Status = true, LockSetting = incomingEvent.LockSetting });
            logger.LogDebug("[{DeviceId}] Updated {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to update setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
            // The reply carries the inner exception's message when there is one. The lock-refusal
            // exception has none, so its own message is sent.
            subscription.Publish(new DeviceSettingUpdated { DeviceId = incomingEvent.DeviceId, SettingName = incomingEvent.SettingName, ErrorDesc = ex.InnerException?.Message ?? ex.Message, Status = false, LockSetting = incomingEvent.LockSetting });
        }
    }

    /// <summary>
    /// The device is looked up by id and rebooted. A missing device or a failed reboot is only
    /// logged; no reply event is sent.
    /// </summary>
    private void HandleDeviceRebootRequested(DeviceRebootRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Rebooting device", incomingEvent.DeviceId);
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.Reboot();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to reboot", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Same pattern as the reboot handler: look up the device, reset it, and only log failures.
    /// </summary>
    private void HandleDeviceResetRequested(DeviceResetRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Resetting device", incomingEvent.DeviceId);
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.Reset();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to reset", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// A snapshot is read as a special setting. The reply event is published in every case, with
    /// Setting left null when the read times out, is cancelled or fails.
    /// </summary>
    private async Task HandleDeviceSnapshotRequestedAsync(DeviceSnapshotRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Requesting screenshot from device", incomingEvent.DeviceId);
        Setting? setting = null;

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            // Timeout after 30 seconds
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            // The linked source cancels either when the service shuts down or after 30 seconds,
            // and both cases reach the OperationCanceledException catch below.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));

            // PresenterTracking chooses which capture setting is read; the capture data comes back
            // as that setting's value.
            var snapShotMode = incomingEvent.PresenterTracking ? "Presenter Tracking Frame Capture" : "Single Frame Capture";
            setting = await device.GetSettingAsync(snapShotMode, timeoutCts.Token);

            logger.LogDebug("[{DeviceId}] Received Screenshot from device", incomingEvent.DeviceId);
        }
        catch (OperationCanceledException timeoutEx)
        {
            logger.LogWarning(timeoutEx, "[{DeviceId}] Screenshot request timed out or was cancelled", incomingEvent.DeviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to retrieve screenshot from device", incomingEvent.DeviceId);
        }

        // Publish an event on success and failure so client is not left waiting on response
        subscription.Publish(new DeviceSnapshotReceived
        {
            DeviceId = incomingEvent.DeviceId,
            Setting = setting,
            FrameId = incomingEvent.FrameId
        });
    }

    /// <summary>
    /// Reads one setting and publishes its value, or an ErrorOccurred event if the read fails.
    /// Duplicate requests still in progress are dropped without a reply.
    /// </summary>
    private async Task HandleGetDeviceSettingAsync(DeviceSettingValueRequested incomingEvent)
    {
        if (excludedDeviceSettings.Contains(incomingEvent.SettingName))
        {
            return;
        }

        logger.LogInformation("[{DeviceId}] Getting {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);

        // Example: device "d1" reading "Volume" registers the key "d1:Volume"; a second request
        // for "d1:Volume" before this one finishes returns early.
        var requestKey = $"{incomingEvent.DeviceId}:{incomingEvent.SettingName}";
        if (!multipleRequestsLimiter.TryRegisterRequest(requestKey))
        {
            logger.LogInformation("[{DeviceId}] Getting {SettingName} setting already in progress, skipping request", incomingEvent.DeviceId, incomingEvent.SettingName);
            return;
        }

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            var setting = await device.GetSettingAsync(incomingEvent.SettingName, gracefulShutdownToken);

            subscription.Publish(new DeviceSettingValueRead { DeviceId = incomingEvent.DeviceId, Setting = setting });
            logger.LogDebug("[{DeviceId}] Read {SettingName} setting value of \"{Value}\"", incomingEvent.DeviceId, incomingEvent.SettingName, setting);

            // Reading "Factory Reset" also writes every locked setting of the device again, after
            // the read value has been published.
            await HandleLockedSettingsFactoryResetAsync(incomingEvent);

            await SendMuteReminderCompoundOnLockedRefresh(device, incomingEvent.DeviceId, incomingEvent.SettingName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to read {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
            subscription.Publish(new ErrorOccurred
            {
                Source = ErrorSource.Device,
                Message = "Failed to read \"" + incomingEvent.SettingName + "\" setting: " + ex.Message,
                Code = ErrorCode.FailedToGetSetting
            });
        }

        // Every exception in the try block is caught, so this line always runs once a request has
        // been registered and the key is always released.
        multipleRequestsLimiter.RequestFinished(requestKey);
    }

    /// <summary>
    /// After either mute-reminder setting changes, reads both current values and publishes one
    /// compound setting that includes the lock flag. No compound is published when the builder
    /// returns null, and read failures are only logged.
    /// </summary>
    private async Task SendMuteReminderCompoundOnLockedRefresh(IAttachedDevice device, string deviceId, string settingName)
    {
        if (settingName != "Mute Reminder" && settingName != "Mute Reminder Time")
        {
            return;
        }

        try
        {
            var muteReminder = await device.GetSettingAsync("Mute Reminder", gracefulShutdownToken);
            var muteReminderTime = await device.GetSettingAsync("Mute Reminder Time", gracefulShutdownToken);
            var isLocked = lockedSettingsStorage.IsMuteReminderCompoundLocked(deviceId);

            var compoundSetting = MuteReminderCompoundBuilder.BuildCompoundSetting(muteReminder, muteReminderTime, isLocked);
            if (compoundSetting is not null)
            {
                logger.LogDebug("[{DeviceId}] Built compound setting after lock change for {SettingName}", deviceId, settingName);
                subscription.Publish(new DeviceSettingValueRead { DeviceId = deviceId, Setting = compoundSetting });
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[{DeviceId}] Failed to re-read compound setting after lock change for {SettingName}", deviceId, settingName);
        }
    }

    /// <summary>
    /// After a factory reset, each stored lock is written back to the device one after another
    /// through HandleUpdateDeviceSettingAsync. LockSetting is left null, so the stored locks stay
    /// as they are.
    /// </summary>
    private async Task HandleLockedSettingsFactoryResetAsync(DeviceSettingValueRequested incomingEvent)
    {
        if (incomingEvent.SettingName != "Factory Reset")
        {
            return;
        }

        var values = lockedSettingsStorage.GetLockedSettings(incomingEvent.DeviceId);
        if (values.Count == 0)
        {
            return;
        }

        foreach (var value in values)
        {
            logger.LogInformation("[{DeviceId}] Rewriting locked setting {SettingName} after factory reset", incomingEvent.DeviceId, value.SettingName);

            await HandleUpdateDeviceSettingAsync(new DeviceSettingUpdateRequested
            {
                DeviceId = incomingEvent.DeviceId,
                SettingName = value.SettingName,
                SettingValue = value.Value
            });
        }
    }

    /// <summary>
    /// Task.Run moves the metadata read off the caller's thread, such as a repository callback. The
    /// task goes into tasksTracker, so it is tracked along with the service's other background
    /// work.
    /// </summary>
    private void StartReadingDeviceSettings(IAttachedDevice device)
    {
        tasksTracker.Add(Task.Run(ReadDeviceSettingsAsync));

        async Task ReadDeviceSettingsAsync()
        {
            logger.LogInformation("[{DeviceId}] Start reading settings metadata", device.DeviceId);

            try
            {
                var settings = await device.GetSettingsMetadataAsync(gracefulShutdownToken);

                // The metadata is copied into an immutable list before publishing, so subscribers
                // get a snapshot that later changes on the device cannot alter.
                subscription.Publish(new DeviceSettingsMetadataRead() { DeviceId = device.DeviceId, SettingsMetadata = ImmutableList.Create([.. settings]) });

                logger.LogInformation("[{DeviceId}] Read {SettingsMetadataCount} settings metadata", device.DeviceId, settings.Count);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{DeviceId}] Failed to read settings metadata", device.DeviceId);
            }
        }
    }

    /// <summary>
    /// Removes the historical devices from the repository, then replies with the remaining device
    /// properties in a DeviceListCleaned event.
    /// </summary>
    private async Task HandleRequestDeviceListCleanupAsync(DeviceListCleanupRequested incomingEvent)
    {
        await devicesRepository.RemoveHistoricalDevicesAsync();

        var propertiesListResult = new DeviceListCleaned
        {
            DevicesProperties = await devicesRepository.GetAllDevicesPropertiesAsync(gracefulShutdownToken)
        };

        subscription.Publish(propertiesListResult);
    }

    /// <summary>
    /// DeviceDeleted is published before the removal is tried, whether or not it succeeds. The
    /// device list is published again only when the repository reports success.
    /// </summary>
    private async Task HandleDeviceRemovalAsync(DeviceRemovalRequested incomingEvent)
    {
        subscription.Publish(new DeviceDeleted { DeviceId = incomingEvent.DeviceId });
        var success = await devicesRepository.RemoveHistoricalDeviceAsync(incomingEvent.DeviceId);

        if (success)
        {
            _ = PublishDevicesEnumeratedAsync();
        }
    }

    /// <summary>
    /// Marks the device as stuck in DFU and publishes its updated properties. A missing device is
    /// logged only.
    /// </summary>
    private void HandleDeviceStuckInDfu(DeviceStuckInDfu incomingEvent)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.StuckInDfu();

            PublishDeviceUpdated(device);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to pass stuck in dfu status", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Passes the current statuses to the device, which uses them to disable settings. Only
    /// SettingNotSupportedException is handled here; any other exception leaves this method.
    /// </summary>
    private async Task HandleDeviceStatusUpdateAsync(DeviceStatusUpdate deviceStatusUpdate)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Passing current statuses to the device", deviceStatusUpdate.DeviceId);

            var device = devicesRepository.GetAttachedDevice(deviceStatusUpdate.DeviceId);
            await device.UpdateStatusesForDisablingSettingsAsync(deviceStatusUpdate.Statuses);
        }
        catch (SettingNotSupportedException snsEx)
        {
            logger.LogWarning("[{DeviceId}] Setting '{SettingName}' is not supported, skipping status update", deviceStatusUpdate.DeviceId, snsEx.SettingName);
        }
    }

    private void PublishDeviceUpdated(IAttachedDevice device)
    {
        subscription.Publish(new DeviceUpdated { Properties = device.Properties });
    }

    /// <summary>
    /// The library request is started with the shutdown token and its task is not awaited, so this
    /// handler returns before the request completes.
    /// </summary>
    private void HandleGetPrimaryDeviceRequested(GetPrimaryDeviceRequested incomingRequest)
    {
        deviceLibrary.SendCallControlRequestGetPrimaryDeviceAsync(gracefulShutdownToken);
    }

    /// <summary>
    /// Marks the device as the primary call-control device. The call's task is not awaited, so only
    /// a missing device or an exception thrown synchronously reaches the log below.
    /// </summary>
    private void HandleSetPrimaryDeviceRequested(SetPrimaryDeviceRequested incomingRequest)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingRequest.DeviceId);
            device.SetAsPrimaryCallControlDeviceAsync(gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed set Primary device ", incomingRequest.DeviceId);
        }
    }

    /// <summary>
    /// Replaces the list of allowed values for one setting on the device; failures are logged only.
    /// </summary>
    private async Task HandleDeviceSettingPossibleValuesUpdateRequestedAsync(Events.Events.DeviceSettingPossibleValuesUpdateRequested requested)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(requested.DeviceId);

            logger.LogInformation("[{DeviceId}] Updating possible values for setting {SettingName}", requested.DeviceId, requested.SettingName);

            await device.ModifySettingPossibleValuesAsync(requested.SettingName, requested.PossibleValues, gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to update possible values for setting {SettingName}", requested.DeviceId, requested.SettingName);
        }
    }

    /// <summary>
    /// Forwards the settings to the library, sending the event's DevicePath as the DeviceId. The
    /// returned task is not awaited.
    /// </summary>
    public void HandleSendAERSSettings(AERSSettingsReceived settings)
    {
        deviceLibrary.SendAERSEventSettingAsync(new BusAERSEventSetting() { DeviceId = settings.DevicePath, Settings = settings.Settings }, gracefulShutdownToken);
    }

    /// <summary>
    /// Used first in HandleDfuStatusChangedAsync, so DFU status changes for software components
    /// never reach the device lookup.
    /// </summary>
    private bool ShouldSkipSoftwareComponent(string deviceId)
    {
        if (ApplicationInfoProvider.IsSoftwareComponent(deviceId))
        {
            logger.LogDebug("[{DeviceId}] Ignoring DFU status change for software component", deviceId);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A null or empty DeviceId clears the locks of every device; any other value clears the locks
    /// of that one device.
    /// </summary>
    private async void HandleClearLockedSettings(ClearLockedSettings incomingEvent)
    {
        if (string.IsNullOrEmpty(incomingEvent.DeviceId))
        {
            await ClearLockedSettingsForAllDevicesAsync();
        }
        else
        {
            await ClearLockedSettingsForDeviceAsync(incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// The locks are collected before ClearAll, because clearing removes the list needed for the
    /// refresh. Only attached devices are collected, so stored locks of devices that are not
    /// attached are cleared without any refresh.
    /// </summary>
    private async Task ClearLockedSettingsForAllDevicesAsync()
    {
        logger.LogInformation("Clearing locked settings for all devices");

        var lockedSettingsByDevice = CollectLockedSettingsByAttachedDevice();
        lockedSettingsStorage.ClearAll();

        foreach (var (deviceId, lockedSettings) in lockedSettingsByDevice)
        {
            await RefreshClearedLockedSettingsAsync(deviceId, lockedSettings);
        }
    }

    /// <summary>
    /// ClearDevice returns the locks it removed, and those settings are then read again so clients
    /// see their current values.
    /// </summary>
    private async Task ClearLockedSettingsForDeviceAsync(string deviceId)
    {
        logger.LogInformation("[{DeviceId}] Clearing locked settings", deviceId);
        var lockedSettings = lockedSettingsStorage.ClearDevice(deviceId);
        await RefreshClearedLockedSettingsAsync(deviceId, lockedSettings);
    }

    private Dictionary<string, List<LockedSetting>> CollectLockedSettingsByAttachedDevice()
    {
        var lockedSettingsByDevice = new Dictionary<string, List<LockedSetting>>();
        foreach (var device in devicesRepository.GetAttachedDevices())
        {
            var lockedSettings = lockedSettingsStorage.GetLockedSettings(device.DeviceId);
            if (lockedSettings.Count > 0)
            {
                // ToList builds a separate list for each device, so ClearAll cannot empty the
                // collected entries before the refresh loop uses them.
                lockedSettingsByDevice[device.DeviceId] = lockedSettings.ToList();
            }
        }

        return lockedSettingsByDevice;
    }

    /// <summary>
    /// Reads each cleared setting again through HandleGetDeviceSettingAsync, one after another.
    /// Each read therefore publishes a value or an error, and a read already in progress for the
    /// same key is skipped.
    /// </summary>
    private async Task RefreshClearedLockedSettingsAsync(string deviceId, IReadOnlyCollection<LockedSetting> lockedSettings)
    {
        foreach (var lockedSetting in lockedSettings)
        {
            logger.LogDebug("[{DeviceId}] Requesting update of cleared locked setting {SettingName}", deviceId, lockedSetting.SettingName);
            await HandleGetDeviceSettingAsync(new DeviceSettingValueRequested
            {
                DeviceId = deviceId,
                SettingName = lockedSetting.SettingName
            });
        }
    }

    /// <summary>
    /// Maps a device type to the setting that holds its name. One type uses "General Device Name";
    /// every other type, listed or not, uses "Custom Name".
    /// </summary>
    private string DeviceNameUpdateSetting(DeviceType deviceType)
    {
        return deviceType switch
        {
            DeviceType.VoyagerPta
            or DeviceType.VoyagerSurcoupf => "Custom Name",
            DeviceType.VoyagerIpDect => "General Device Name",
            _ => "Custom Name",
        };
    }

    /// <summary>
    /// A rename is turned into an ordinary setting update, so lock checks and the
    /// DeviceSettingUpdated reply apply to it. The device lookup is outside any try block, so an
    /// unknown id throws out of this handler.
    /// </summary>
    private async Task HandleDeviceNameUpdateRequestedAsync(DeviceNameUpdateRequested requested)
    {
        var attachedDevice = devicesRepository.GetAttachedDevice(requested.DeviceId);
        var settingName = DeviceNameUpdateSetting(attachedDevice.DeviceType);

        // Checking IsEnabled first avoids the type comparisons when information logging is off.
        // Types without their own mapping still get "Custom Name".
        if (logger.IsEnabled(LogLevel.Information)
            && attachedDevice.DeviceType != DeviceType.VoyagerIpDect
            && attachedDevice.DeviceType != DeviceType.VoyagerSurcoupf
            && attachedDevice.DeviceType != DeviceType.VoyagerPta)
        {
            logger.LogInformation("Received DeviceNameUpdateRequested for not-explicitly supported device type {deviceType}, will attempt to set a device custom name, but it may not work", attachedDevice.DeviceType);
        }

        // Pass through to normal update logic ex. allowing up to the device to toss out invalid requests
        await HandleUpdateDeviceSettingAsync(new DeviceSettingUpdateRequested
        {
            DeviceId = requested.DeviceId,
            SettingName = settingName,
            SettingValue = requested.NewName,
            AutoMode = false
        });
    }

    /// <summary>
    /// Writes the log archive and always replies with MIRIVOLogsReady carrying the request id. A
    /// false status is reported as "No log content found", and an exception is reported with its
    /// message.
    /// </summary>
    private async Task HandleRequestMIRIVOLogsAsync(RequestMIRIVOLogs incomingEvent)
    {
        logger.LogInformation("MIRIVO Logs requested by client");

        try
        {
            var status = logFileCompressor.WriteMIRIVOLogArchive();
            subscription.Publish(new MIRIVOLogsReady
            {
                Status = status,
                Error = status ? string.Empty : "No log content found",
                RequestId = incomingEvent.RequestId
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to collect MIRIVO logs");
            subscription.Publish(new MIRIVOLogsReady
            {
                Status = false,
                Error = ex.Message,
                RequestId = incomingEvent.RequestId
            });
        }
    }

    /// <summary>
    /// The work is synchronous, so a completed Task is returned to fit the non-blocking
    /// registration. A failed lookup or update is only logged.
    /// </summary>
    private Task HandleRemoveFromPrevConnectedStatusChanged(RemoveFromPrevConnectedStatusChanged incomingEvent)
    {
        try
        {
            devicesRepository
                .GetAttachedDevice(incomingEvent.DeviceId)
                .UpdateRemoveFromPrevConnectedStatus(incomingEvent.RemoveFromPrevConnected);
            logger.LogInformation("[{DeviceId}] Device removeFromPrevConnected updated to {RemoveFromPrevConnected}", incomingEvent.DeviceId, incomingEvent.RemoveFromPrevConnected);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to update removeFromPrevConnected to {RemoveFromPrevConnected}", incomingEvent.DeviceId, incomingEvent.RemoveFromPrevConnected);
        }

        return Task.CompletedTask;
    }
}
