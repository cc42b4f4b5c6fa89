/*
 * Receives JSON notification strings from the native bus library through a registered callback,
 * queues them, and parses each one on a background loop before raising the matching typed event.
 * Initialize registers the callback, and ProcessNotificationsAsync must be running to drain the
 * queue; strings that arrive earlier wait in it. The callback and the loop share only the
 * concurrent queue and an auto-reset wait handle, so the native caller's thread does no parsing.
 * Each string is first probed for its event name and device id, then deserialized into the model
 * for its event type, and any failure along the way is logged rather than thrown.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using LensControlService.DeviceLibraries.PolyBus.Dll;
using LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;
using LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;
using LensControlService.DeviceLibraries.ValnenexBus.Statistics;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;

using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// Handles native ValnenexBusDll notifications and routes them to appropriate sections of code.
/// </summary>
internal sealed class ValnenexBusNotificationsRouter(ILogger<ValnenexBusLibrary> logger, IPolyBusDll? dll = null) : IDisposable
{
    private const string DeviceAttachedNotification = "DEVICE_ATTACHED";
    private const string DeviceDetachedNotification = "DEVICE_DETACHED";
    private const string DeviceUpdatedNotification = "DEVICE_UPDATED";
    private const string DeviceSettingChangedNotification = "DEVICE_SETTING_CHANGED";
    private const string CallControlNotification = "CALL_CONTROL_EVENT";
    private const string SystemEventNotification = "DEVICE_SYSTEM_EVENT";
    private const string DeviceFirmwareUpdateNotification = "DEVICE_FIRMWARE_UPDATE";

    /// <summary>
    /// Events outside this list are logged as unsupported and dropped. Four of the seven get their
    /// own branch in ProcessBusNotification, and the remaining three (attached, detached, updated)
    /// fall through to ProcessDeviceNotification.
    /// </summary>
    private readonly string[] supportedNotifications =
    [
        DeviceAttachedNotification,
        DeviceDetachedNotification,
        DeviceUpdatedNotification,
        DeviceSettingChangedNotification,
        CallControlNotification,
        SystemEventNotification,
        DeviceFirmwareUpdateNotification,
    ];

    private readonly ILogger<ValnenexBusLibrary> logger = logger;
    private readonly IPolyBusDll dll = dll ?? new PolyBusDll();
    /// <summary>
    /// Maps a native device handle to the device id, vendor id and product id from its latest
    /// attached or updated notification; a detached notification removes the entry. It is written
    /// only from ProcessDeviceNotification.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string path, int vid, int pid)> deviceHandleToPathVidPid = new();
    /// <summary>
    /// Holds the delegate handed to the native library so it stays referenced for as long as the
    /// router lives. If only the native side held it, it could be garbage collected while still
    /// being called.
    /// </summary>
    private BusDeviceNotificationCallback? deviceNotificationCallback;

    public event Action<DeviceNotificationData>? Attached;
    public event Action<DeviceNotificationData>? Detached;
    public event Action<DeviceNotificationData>? Updated;
    public event Action<SettingChangeEventData>? SettingChanged;
    public event Action<BusFirmwareUpdateNotification>? DfuStatusChanged;
    public event Action<BusCallControlCommands, string>? CallControlEventReceived;
    public event Action<DeviceSystemEventNotification>? SystemEventReceived;

    // thread safe queue of device notifications
    // json notification is deserialized in ProcessNotificationsAsync,
    // and sent as Event to subscribers
    private readonly ConcurrentQueue<string> notifications = new();
    /// <summary>
    /// Auto-reset, so each Set releases one wait and then clears itself. Several enqueues before a
    /// wait collapse into one signal, which is harmless because the loop keeps dequeuing until the
    /// queue is empty before it waits again.
    /// </summary>
    private readonly EventWaitHandle notificationsAvailable = new(false, EventResetMode.AutoReset);
    private readonly DeviceTimingStatistics deviceTimingStats = new(logger);

    public void Dispose()
    {
        notificationsAvailable.Dispose();
    }

    /// <summary>
    /// Must be called before any notification can arrive, because it registers OnBusNotification
    /// against the given native context.
    /// </summary>
    public void Initialize(nint apiNativeContext)
    {
        CreateDeviceEventListener(apiNativeContext);
    }

    public async Task ProcessNotificationsAsync(CancellationToken cancellationToken)
    {
        deviceTimingStats.ScheduleDeferredLogging(cancellationToken);

        // Runs the drain loop on a thread-pool thread. Task.Run gets CancellationToken.None, so
        // the loop always starts, and on cancellation the returned task completes normally instead
        // of ending as canceled.
        await Task.Run(() =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Draining before waiting means an item enqueued between a failed TryDequeue and
                // the wait is not lost: its Set leaves the handle signaled, so WaitAny returns at
                // once and the next pass dequeues it.
                if (notifications.TryDequeue(out var data))
                {
                    // process the notification
                    ProcessBusNotification(data);
                }
                else
                {
                    // wait for the notification
                    WaitHandle.WaitAny([notificationsAvailable, cancellationToken.WaitHandle]);
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Invoked by the native library on its own thread. It does no parsing; it only enqueues the
    /// raw string and signals the processing loop.
    /// </summary>
    private void OnBusNotification(string data)
    {
        notifications.Enqueue(data);
        notificationsAvailable.Set();  // Signal that new notifications are available
    }

    private void ProcessBusNotification(string data)
    {
        using var logScope = new PerformanceLogger(logger, nameof(ProcessBusNotification), LogLevel.Trace);

        // Initialize eventName and deviceId with default values
        var deviceId = "";
        var eventName = "unknown";

        try
        {
            // Extract base fields without complete model deserialization
            try
            {
                // A lightweight probe, so statistics and error logs get the event name and device
                // id even when the full typed deserialization fails. For example, with text that
                // is not JSON, tracking records "unknown" with an empty id, and then the
                // Deserialize call below throws into the outer catch.
                using var doc = JsonDocument.Parse(data);
                if (doc.RootElement.TryGetProperty("event", out var evt))
                {
                    eventName = evt.GetString() ?? "unknown";
                }

                if (doc.RootElement.TryGetProperty("device_id", out var dev))
                {
                    deviceId = dev.GetString() ?? "unknown";
                }
            }
            catch
            {
                // Ignore parsing errors for these fields; defaults are set
            }

            // Track notification
            deviceTimingStats.TrackNotification(eventName, deviceId);

            // Base deserialization reads only Event and DeviceId. deviceId is overwritten here so
            // later error logs use the typed value. A JSON literal null yields a null result,
            // which becomes an exception caught below.
            var notification = JsonSerializer.Deserialize<BusNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Base notification could not be parsed");
            deviceId = notification.DeviceId;

            if (!supportedNotifications.Contains(notification.Event))
            {
                LogNotificationError(deviceId, $"Received unsupported {notification.Event} notification", "Unsupported", data);
                return;
            }

            if (notification.Event == DeviceSettingChangedNotification)
            {
                var settingChangeNotification = JsonSerializer.Deserialize<BusSettingChangeNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Setting change notification could not be parsed");
                // Rejects a missing notification and one equal to a default-constructed
                // Notification, so ProcessSettingChangeNotification can read Notification.Setting.
                if (settingChangeNotification.Notification is null || settingChangeNotification.Notification == new Notification())
                {
                    throw new Exception("Setting change notification contains no notification data");
                }

                ProcessSettingChangeNotification(settingChangeNotification);
            }
            else if (notification.Event == CallControlNotification)
            {
                var callControlNotification = JsonSerializer.Deserialize<BusCallControlNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("CallControl  notification could not be parsed");
                if (callControlNotification is not null)
                {
                    ProcessCallControlNotification(callControlNotification);
                }
            }
            else if (notification.Event == SystemEventNotification)
            {
                var devStatusChangeNotification = JsonSerializer.Deserialize<DeviceSystemEventNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("System event notification could not be parsed");
                logger.LogTrace("[{DeviceId:l}] Device system event data: {Data:l}", devStatusChangeNotification.DeviceId, data.RemoveFormatting());
                ProcessDeviceSystemEvent(devStatusChangeNotification);
            }
            else if (notification.Event == DeviceFirmwareUpdateNotification)
            {
                logger.LogTrace("[{DeviceId:l}] Device firmware update notification received", deviceId);
                var firmwareUpdateNotification = JsonSerializer.Deserialize<BusFirmwareUpdateNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Firmware update notification could not be parsed");
                ProcessFirmwareUpdateNotification(firmwareUpdateNotification);
            }
            else
            {
                // Only DEVICE_ATTACHED, DEVICE_DETACHED and DEVICE_UPDATED reach this branch. Data
                // must be present and not equal to a default-constructed BusDeviceData, because
                // ProcessDeviceNotification reads its fields directly.
                var deviceNotification = JsonSerializer.Deserialize<BusDeviceNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Device notification could not be parsed");
                if (deviceNotification.Data is null || deviceNotification.Data == new BusDeviceData())
                {
                    throw new Exception("Device notification contains incorrect device data");
                }

                logger.LogTrace("[{DeviceId:l}] Device notification data: {Data:l}", deviceNotification.DeviceId, data.RemoveFormatting());

                ProcessDeviceNotification(deviceNotification);
            }
        }
        catch (Exception ex)
        {
            // Catches parse failures, validation exceptions and anything thrown by event
            // subscribers, since every event is raised inside this try. The notification is
            // dropped after being logged as Incorrect, and the loop keeps running.
            LogNotificationError(deviceId, "Error while processing notification", "Incorrect", data, ex);
        }
    }

    /// <summary>
    /// Logs at Error with the exception when one is given and Error is enabled. Otherwise it logs
    /// at Warning, without the exception, if Warning is enabled. The raw payload follows only at
    /// Debug level, prefixed with the device id when there is one.
    /// </summary>
    private void LogNotificationError(string deviceId, string message, string type, string data, Exception? ex = null)
    {
        // Devices can connect simultaneously and the "id" may not be available yet
        var noDeviceId = string.IsNullOrWhiteSpace(deviceId);

        // Log the exception or warning based on the error type
        if (ex is not null && logger.IsEnabled(LogLevel.Error))
        {
            if (noDeviceId)
            {
                logger.LogError(ex, message);
            }
            else
            {
                logger.LogError(ex, "[{DeviceId:l}] {Message:l}", deviceId, message);
            }
        }
        else if (logger.IsEnabled(LogLevel.Warning))
        {
            if (noDeviceId)
            {
                logger.LogWarning(message);
            }
            else
            {
                logger.LogWarning("[{DeviceId:l}] {Message:l}", deviceId, message);
            }
        }

        // Log data
        if (!logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        data = data.RemoveFormatting();
        // An empty payload is written as EMPTY so the log line never ends blank.
        if (string.IsNullOrEmpty(data)) data = "EMPTY";

        if (noDeviceId)
        {
            logger.LogDebug("{Type:l} notification for unknown device: {Data:l}", type, data);
        }
        else
        {
            logger.LogDebug("[{DeviceId:l}] {Type:l} notification: {Data:l}", deviceId, type, data);
        }
    }

    private void ProcessDeviceNotification(BusDeviceNotification deviceNotification)
    {
        using var logScope = new PerformanceLogger(logger, "ProcessDeviceNotification for {DeviceId} with event {Event}", LogLevel.Trace, deviceNotification.DeviceId, deviceNotification.Event);

        var deviceId = deviceNotification.DeviceId;
        var devData = deviceNotification.Data;
        // devName is used only in the Apple log line below; the notification itself takes
        // DeviceName with a null fallback.
        var devName = string.IsNullOrWhiteSpace(devData.DeviceName) ? "" : devData.DeviceName;

        // Ids arrive as hex strings. When parsing yields null, the value becomes -1, and that -1
        // is what gets stored in the handle map and sent to subscribers.
        var vid = Int.FromHexString(devData.DeviceVendorId) ?? -1;
        var pid = Int.FromHexString(devData.DeviceProductId) ?? -1;
        var headsetPid = Int.FromHexString(devData.AdditionalHeadsetState.HeadsetPid) ?? -1;

        // Ignore Apple devices (iPhone, laptop driver)
        if (AppleDevices.IsAppleDevice(vid))
        {
            logger.LogDebug("Recognized apple device with system name: {SystemName}, Pid: {Pid} and Vid: {Vid}, ignoring", devName, pid, vid);
            return;
        }

        // The handle is removed before the event is raised, yet the Detached event below still
        // receives the full device data.
        if (deviceNotification.Event == DeviceDetachedNotification)
        {
            // Remove device from collection once detached
            _ = deviceHandleToPathVidPid.Remove(deviceNotification.DeviceHandle, out _);
        }
        else
        {
            // Keep track of devices handle to UCID / Vid / Pid mapping
            deviceHandleToPathVidPid[deviceNotification.DeviceHandle] = (deviceId, vid, pid);
        }

        // Nullable strings for name, library, interface, handler, serial number, address and
        // recovery path are replaced with empty strings. MultiComponentState is copied into a new
        // object only when present.
        var notificationData = new DeviceNotificationData
        {
            BusDeviceId = deviceId,
            ParentBusDeviceId = deviceNotification.ParentDeviceId,
            Connection = devData.Enumerator,

            Name = devData.DeviceName ?? "",
            Vid = vid,
            Pid = pid,
            HeadsetPid = headsetPid,
            State = devData.DeviceState,
            Enumerator = devData.Enumerator,
            Library = devData.DeviceLib ?? "",
            Interface = devData.Interface ?? "",
            HandledBy = deviceNotification.HandledBy ?? "",
            DfuProtocol = devData.DfuProtocol,
            SerialNumber = devData.SerialNumber ?? "",
            Address = devData.DeviceAddress ?? "",
            DeviceType = devData.DeviceType,
            IsAbleToBePrimaryForCallControl = devData.IsAbleToBePrimaryForCallControl,
            IsLanguageChangeForbidden = devData.AdditionalHeadsetState.IsLanguageChangeForbidden,
            HasChargeCase = devData.HasChargeCase,
            RecoveryArchivePath = devData.RecoveryArchivePath ?? "",

            MultiComponentState = devData.MultiComponentState is null ? null : new MultiComponentState
            {
                LeftEarbud = devData.MultiComponentState.LeftEarbud,
                RightEarbud = devData.MultiComponentState.RightEarbud
            },
            DeviceEncryption = devData.DeviceEncryption
        };

        // The three cases cover every event that can reach this method, so each notification
        // raises exactly one of these events when that event has subscribers.
        switch (deviceNotification.Event)
        {
            case DeviceAttachedNotification:
                Attached?.Invoke(notificationData);
                break;
            case DeviceDetachedNotification:
                Detached?.Invoke(notificationData);
                break;
            case DeviceUpdatedNotification:
                Updated?.Invoke(notificationData);
                break;
        }

        // Device state is tracked for every device notification, including detach, after
        // subscribers have run. Apple devices returned earlier and are never tracked.
        deviceTimingStats.TrackDeviceState(notificationData.BusDeviceId, notificationData.Name, notificationData.State);
    }

    private void ProcessCallControlNotification(BusCallControlNotification callControlNotification)
    {
        // Passes the method and raw notification string through without further validation.
        CallControlEventReceived?.Invoke(callControlNotification.Method, callControlNotification.Notification);
    }

    private void ProcessSettingChangeNotification(BusSettingChangeNotification settingChangeNotification)
    {
        using var logScope = new PerformanceLogger(logger, "ProcessSettingChangeNotification for {DeviceId}", LogLevel.Trace, settingChangeNotification.DeviceId);

        var path = settingChangeNotification.DeviceId;
        // Throws before the event is raised, so subscribers only see settings that have a name and
        // at least one value form. The throw is caught and logged by ProcessBusNotification, and
        // the device id is passed on as Path.
        ValidateReceivedSettingValue(settingChangeNotification.Notification.Setting);

        SettingChanged?.Invoke(new SettingChangeEventData
        {
            Path = path,
            Setting = settingChangeNotification.Notification.Setting
        });
    }

    private void ProcessFirmwareUpdateNotification(BusFirmwareUpdateNotification firmwareUpdateNotification)
    {
        using var logScope = new PerformanceLogger(logger, "ProcessFirmwareUpdateNotification for {DeviceId}", LogLevel.Trace, firmwareUpdateNotification.DeviceId);

        DfuStatusChanged?.Invoke(firmwareUpdateNotification);
    }

    private void ProcessDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        // Missing data at any step of the chain throws, and the outer catch logs the notification
        // instead of raising SystemEventReceived.
        if (deviceStatusChangeEvent?.Notification?.Event?.EventData is null)
        {
            throw new Exception("System event notification of type: " + deviceStatusChangeEvent?.Notification?.Type + " contains no event data");
        }

        SystemEventReceived?.Invoke(deviceStatusChangeEvent);
    }

    private void CreateDeviceEventListener(nint apiNativeContext)
    {
        using var logScope = new PerformanceLogger(logger, nameof(CreateDeviceEventListener), LogLevel.Trace);

        // The delegate is stored in the field before registration, so the field, not a temporary,
        // owns what the native side calls.
        deviceNotificationCallback = OnBusNotification;
        PolyBusDllResultVerifier.Verify
        (
            dll.poly_bus_register_notification_callback(apiNativeContext, deviceNotificationCallback),
            "failed to register device event callback"
        );
    }

    /// <summary>
    /// Checks run in order: null setting, then blank name, then both Value and ValueCompound null.
    /// A setting that has only ValueCompound passes.
    /// </summary>
    private static void ValidateReceivedSettingValue(Setting setting)
    {
        if (setting is null)
        {
            throw new InvalidOperationException("received setting is null");
        }

        if (string.IsNullOrWhiteSpace(setting.Name))
        {
            throw new InvalidOperationException("received setting has no name");
        }

        if (setting.ValueCompound is null && setting.Value is null)
        {
            throw new InvalidOperationException("received setting does not have a value nor a value compound");
        }
    }
}
