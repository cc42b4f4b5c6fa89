/*
 * Turns call, in-call and device mute notifications into messages for the LCS client and posts
 * each send as an action to a named sequential processor whose handler simply invokes it. Call
 * events need a plugin and a device path, taken from the call itself or from the plugin's active
 * device; if either is missing nothing is sent. Mute reports are deduplicated per device under a
 * lock, and a device's cached state is dropped when the connection service reports it
 * disconnected. Each report method catches and logs its own exceptions instead of throwing.
 * Dispose unsubscribes from the disconnect event and disposes the queue, once.
 */
using CallControl.ActiveDevices;
using CallControl.Utilities.Event;
using CallControl.Services.LcsConnection;
using CallControl.Calls;
using CallControl.Events;
using CallControl.Softphones;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;
using CallControl.Devices;

namespace CallControl.Services.CallEventReporter;

public class CallEventReporter : ICallEventReporter, IDisposable
{
    private readonly ILogger<CallEventReporter> logger;
    private readonly IActiveDeviceStore activeDeviceStore;
    private readonly ISoftphonePluginsQuery pluginsQuery;
    private readonly ILcsClientService lcsClientService;
    private readonly ILcsDeviceSnapshotProvider lcsDeviceSnapshotProvider;
    private readonly IDeviceConnectionService deviceConnectionService;
    private readonly AsyncSequentialEventProcessor<Action> sendQueue;
    private bool disposed;

    // Tracks last known mute state per device to suppress duplicate events.
    private readonly Dictionary<string, bool> deviceMuteStates = new();
    /// <summary>
    /// Guards deviceMuteStates, which is touched by report calls and by the disconnect handler.
    /// </summary>
    private readonly object muteStatesLock = new();

    internal AsyncSequentialEventProcessor<Action> SendQueue => sendQueue;

    public CallEventReporter(
        ILoggerFactory loggerFactory,
        IActiveDeviceStore activeDeviceStore,
        ISoftphonePluginsQuery pluginsQuery,
        ILcsClientService lcsClientService,
        ILcsDeviceSnapshotProvider lcsDeviceSnapshotProvider,
        IDeviceConnectionService deviceConnectionService)
    {
        this.logger = loggerFactory.CreateLogger<CallEventReporter>();
        this.activeDeviceStore = activeDeviceStore;
        this.pluginsQuery = pluginsQuery;
        this.lcsClientService = lcsClientService;
        this.lcsDeviceSnapshotProvider = lcsDeviceSnapshotProvider;
        this.deviceConnectionService = deviceConnectionService;

        // The handler just runs the posted closure, so each queued item is the LCS send call
        // itself.
        this.sendQueue = new AsyncSequentialEventProcessor<Action>(
            "CallEventReporter_LcsSendQueue",
            action => action.Invoke(),
            loggerFactory.CreateLogger<AsyncSequentialEventProcessor<Action>>()
        );

        // Unsubscribed in Dispose; until then disconnects clear the mute cache.
        this.deviceConnectionService.DeviceDisconnected += OnDeviceDisconnected;
    }

    public void ReportCallEvent(CallInfo callInfo)
    {
        try
        {
            var plugin = pluginsQuery.GetPlugin(callInfo.PluginGuid);
            if (plugin == null)
            {
                logger.LogWarning("No plugin found for GUID {PluginGuid} - call telemetry will not be sent.", callInfo.PluginGuid);
                return;
            }

            string devicePath;
            // A device path carried on the call wins; otherwise the plugin's current active device
            // is used, and no active device leaves the path empty.
            if (!string.IsNullOrWhiteSpace(callInfo.DevicePath))
            {
                devicePath = callInfo.DevicePath;
            }
            else
            {
                var activeDevice = activeDeviceStore.GetActiveDevice(callInfo.PluginGuid);
                devicePath = activeDevice?.DevicePath ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                logger.LogWarning("No devicePath available for plugin {PluginName} - call telemetry will not be sent.",
                    PluginGuid.ToDisplayName(callInfo.PluginGuid));
                return;
            }

            // EventTime uses the round-trip "o" format in UTC; null plugin name or version becomes
            // an empty string.
            var eventInfo = new CallEventInfo
            {
                CallId = callInfo.Id,
                DeviceId = devicePath,
                Direction = callInfo.Direction,
                Duration = callInfo.DurationMilliseconds,
                EventTime = DateTime.UtcNow.ToString("o"),
                LineType = callInfo.LineType,
                Name = callInfo.StateName,
                PluginId = ((int?)plugin.PluginId)?.ToString() ?? string.Empty,
                SessionId = lcsClientService.AppSessionId,
                SoftphoneVersion = plugin.PluginVersion ?? string.Empty,
                Source = plugin.PluginName ?? string.Empty,
                Type = callInfo.Type,
                UserAction = callInfo.UserAction
            };

            var callControlEventMsg = new CallEvent { CallEventInfo = eventInfo };

            logger.LogInformation("CallEventInfo: {CallEventInfo}", eventInfo);

            // The closure captures the finished message; the send runs when the queue processes
            // it, so an exception thrown there is not caught by the catch below.
            sendQueue.Post(() => lcsClientService.SendCallEvent(callControlEventMsg));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ReportCallEvent() failed for call {CallId}", callInfo.Id);
        }
    }

    public void ReportInCallStateChanged(bool isInCall)
    {
        try
        {
            logger.LogInformation("Sending InCall state: {IsInCall} to LCS.", isInCall);
            sendQueue.Post(() => lcsClientService.SendInCallState(isInCall));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ReportInCallStateChanged() failed for state {IsInCall}", isInCall);
        }
    }

    public void ReportDeviceMuteStateChanged(string deviceId, bool isMuted)
    {
        try
        {
            // Per-device deduplication: suppress any event whose value matches
            // what was last sent for this device.
            lock (muteStatesLock)
            {
                // The first report for a device always passes, since it has no entry. Example:
                // true, true, false sends true, drops the second true, then sends false. The cache
                // is updated before the send is even queued, so a failed send still counts as
                // reported.
                if (deviceMuteStates.TryGetValue(deviceId, out bool lastReported) && lastReported == isMuted)
                {
                    logger.LogDebug(
                        "ReportDeviceMuteStateChanged: Ignoring duplicate mute state for device {DeviceId}, IsMuted={IsMuted}",
                        deviceId, isMuted);
                    return;
                }
                deviceMuteStates[deviceId] = isMuted;
            }

            // Looks for a snapshot device whose ParentId is the given ID and reports that device's
            // DeviceId instead; deduplication stays keyed by the given ID.
            var deviceState = lcsDeviceSnapshotProvider.GetDevices()
                .FirstOrDefault(d => d.ParentId == deviceId);

            // Use the matching device's DeviceId if found, otherwise fall back to the provided deviceId
            var deviceIdToReport = deviceState?.DeviceId ?? deviceId;

            logger.LogInformation(
                "Sending device mute state to LCS: DeviceId={DeviceId}, IsMuted={IsMuted}",
                deviceIdToReport, isMuted);

            sendQueue.Post(() => lcsClientService.SendDeviceMuteState(deviceIdToReport, isMuted));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ReportDeviceMuteStateChanged() failed for device {DeviceId}", deviceId);
        }
    }

    /// <summary>
    /// After removal, the device's next mute report is sent whatever its value.
    /// </summary>
    private void OnDeviceDisconnected(string deviceId)
    {
        // Clear cached mute state so the next connection produces a fresh report.
        lock (muteStatesLock)
        {
            deviceMuteStates.Remove(deviceId);
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so unsubscribing and queue disposal happen only on the
        // first.
        if (disposed)
        {
            return;
        }

        disposed = true;

        deviceConnectionService.DeviceDisconnected -= OnDeviceDisconnected;
        sendQueue.Dispose();
    }
}
