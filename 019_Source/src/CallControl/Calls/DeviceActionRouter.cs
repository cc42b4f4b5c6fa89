/*
 * Turns button presses from connected devices into call-action requests aimed at plugins. The
 * constructor listens for devices connecting and also attaches to each device already connected.
 * Each button handler finds the plugins mapped to the pressing device and takes their calls from
 * the registry, oldest to newest by last activity. It picks a target call by state and raises an
 * event carrying the plugin id and call id. Mute and unmute carry the plugin id and a flag
 * instead. The lookup runs under a lock, and the event is raised after the lock is released.
 */
using CallControl.ActiveDevices;
using CallControl.CallControlProvider;
using CallControl.Services;
using Microsoft.Extensions.Logging;

namespace CallControl.Calls;

/// <summary>
/// Routes device events to the appropriate plugin actions based on
/// device-to-plugin mapping and current call state.
/// </summary>
public class DeviceActionRouter : IDeviceActionRouter, IDisposable
{
    /// <summary>
    /// Serializes controller subscription with every handler's device-to-call lookup.
    /// </summary>
    private readonly object lockObject = new();
    private readonly ICallStateRegistry callRegistry;
    private readonly IActiveDeviceStore activeDeviceStore;
    private readonly IDeviceConnectionService deviceConnectionService;
    private readonly ILogger<DeviceActionRouter> logger;
    private int disposed;

    /// <inheritdoc/>
    public event Action<Guid, Guid>? AnswerRequested;

    /// <inheritdoc/>
    public event Action<Guid, Guid>? EndRequested;

    /// <inheritdoc/>
    public event Action<Guid, Guid>? RejectRequested;

    /// <inheritdoc/>
    public event Action<Guid, Guid>? HoldRequested;

    /// <inheritdoc/>
    public event Action<Guid, Guid>? ResumeRequested;

    /// <inheritdoc/>
    public event Action<Guid, Guid>? FlashRequested;

    /// <inheritdoc/>
    public event Action<Guid, bool>? MuteRequested;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceActionRouter"/> class.
    /// </summary>
    public DeviceActionRouter(
        ICallStateRegistry callRegistry,
        IActiveDeviceStore activeDeviceStore,
        IDeviceConnectionService deviceConnectionService,
        ILogger<DeviceActionRouter> logger)
    {
        this.callRegistry = callRegistry;
        this.activeDeviceStore = activeDeviceStore;
        this.deviceConnectionService = deviceConnectionService;
        // These handlers are attached before the connected devices are listed below, so a device
        // that connects from this point on also gets subscribed.
        this.deviceConnectionService.DeviceConnected += SubscribeToController;
        this.deviceConnectionService.DeviceDisconnected += UnsubscribeFromController;
        this.logger = logger;

        // Devices connected before this router existed raise no DeviceConnected event, so they are
        // subscribed here directly.
        var connectedDevices = deviceConnectionService.GetConnectedDeviceIds();

        foreach (var deviceId in connectedDevices)
        {
            SubscribeToController(deviceId);
        }
    }

    /// <summary>
    /// Each lambda captures deviceId, so a press resolves its target against the plugin mapping and
    /// call states at the moment it fires, not at subscription time.
    /// </summary>
    private void SubscribeToController(string deviceId, IDeviceCallController controller)
    {
        controller.Answer += () => OnDeviceAnswer(deviceId);
        controller.Terminate += () => OnDeviceTerminate(deviceId);
        controller.Reject += () => OnDeviceReject(deviceId);
        controller.Hold += () => OnDeviceHold(deviceId);
        controller.Resume += () => OnDeviceResume(deviceId);
        controller.Flash += () => OnDeviceFlash(deviceId);
        controller.Mute += () => OnDeviceMute(deviceId);
        controller.Unmute += () => OnDeviceUnmute(deviceId);
        logger.LogInformation("SubscribeToController: Subscribed to device {DeviceId}.", deviceId);
    }

    private void SubscribeToController(string deviceId)
    {
        lock (lockObject)
        {
            var result = deviceConnectionService.GetController(deviceId);

            // When no controller is available, the device gets no handlers and its presses are
            // never routed.
            if (result.IsFailure)
            {
                logger.LogWarning(
                    "SubscribeToController: Failed to get controller for device {DeviceId}. Error: {Error}",
                    deviceId,
                    result.Error);
                return;
            }

            SubscribeToController(deviceId, result.Value);
        }
    }

    /// <summary>
    /// Writes a log entry and nothing else.
    /// </summary>
    private void UnsubscribeFromController(string deviceId)
    {
        logger.LogInformation("UnsubscribeFromController: Unsubscribed from device {DeviceId}.", deviceId);
    }


    private void OnDeviceAnswer(string deviceId)
    {
        ICall? targetCall;
        // Only the lookup runs under the lock; AnswerRequested is raised outside it, so
        // subscribers do not run while lockObject is held.
        lock (lockObject)
        {
            var deviceCalls = GetDeviceCalls(deviceId);
            targetCall = FindIncomingCall(deviceCalls);
        }

        if (targetCall == null)
        {
            logger.LogInformation("OnDeviceAnswer: No incoming call for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(targetCall.PluginId);
        logger.LogInformation("OnDeviceAnswer: Routing answer to plugin {PluginName}, call {CallId}.", pluginName, targetCall.Id);
        AnswerRequested?.Invoke(targetCall.PluginId, targetCall.Id);
    }

    private void OnDeviceTerminate(string deviceId)
    {
        ICall? targetCall;
        lock (lockObject)
        {
            var deviceCalls = GetDeviceCalls(deviceId);
            // Ending prefers a connected call over a ringing one. With one Active and one Incoming
            // call on the device, the Active call is ended.
            targetCall = FindActiveCall(deviceCalls) ?? FindIncomingCall(deviceCalls);
        }

        if (targetCall == null)
        {
            logger.LogInformation("OnDeviceTerminate: No active or incoming call for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(targetCall.PluginId);
        logger.LogInformation("OnDeviceTerminate: Routing end to plugin {PluginName}, call {CallId}.", pluginName, targetCall.Id);
        EndRequested?.Invoke(targetCall.PluginId, targetCall.Id);
    }

    private void OnDeviceReject(string deviceId)
    {
        ICall? targetCall;
        lock (lockObject)
        {
            var deviceCalls = GetDeviceCalls(deviceId);
            // Rejecting targets only ringing calls; an active call is never rejected.
            targetCall = FindIncomingCall(deviceCalls);
        }

        if (targetCall == null)
        {
            logger.LogInformation("OnDeviceReject: No incoming call for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(targetCall.PluginId);
        logger.LogInformation("OnDeviceReject: Routing reject to plugin {PluginName}, call {CallId}.", pluginName, targetCall.Id);
        RejectRequested?.Invoke(targetCall.PluginId, targetCall.Id);
    }

    private void OnDeviceHold(string deviceId)
    {
        ICall? targetCall;
        lock (lockObject)
        {
            var deviceCalls = GetDeviceCalls(deviceId);
            // Hold targets only an Active call; a Held or Incoming call gives no target.
            targetCall = FindActiveCall(deviceCalls);
        }

        if (targetCall == null)
        {
            logger.LogInformation("OnDeviceHold: No active call for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(targetCall.PluginId);
        logger.LogInformation("OnDeviceHold: Routing hold to plugin {PluginName}, call {CallId}.", pluginName, targetCall.Id);
        HoldRequested?.Invoke(targetCall.PluginId, targetCall.Id);
    }

    private void OnDeviceResume(string deviceId)
    {
        ICall? targetCall;
        lock (lockObject)
        {
            var deviceCalls = GetDeviceCalls(deviceId);
            // Resume targets only a Held call.
            targetCall = FindHeldCall(deviceCalls);
        }

        if (targetCall == null)
        {
            logger.LogInformation("OnDeviceResume: No held call for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(targetCall.PluginId);
        logger.LogInformation("OnDeviceResume: Routing resume to plugin {PluginName}, call {CallId}.", pluginName, targetCall.Id);
        ResumeRequested?.Invoke(targetCall.PluginId, targetCall.Id);
    }

    private void OnDeviceFlash(string deviceId)
    {
        ICall? targetCall;
        lock (lockObject)
        {
            var deviceCalls = GetDeviceCalls(deviceId);
            // Flash tries ringing first, then active, then held, unlike Terminate, which checks
            // active first.
            targetCall = FindIncomingCall(deviceCalls) ?? FindActiveCall(deviceCalls) ?? FindHeldCall(deviceCalls);
        }

        if (targetCall == null)
        {
            logger.LogInformation("OnDeviceFlash: No target call for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(targetCall.PluginId);
        logger.LogInformation("OnDeviceFlash: Routing flash to plugin {PluginName}, call {CallId}.", pluginName, targetCall.Id);
        FlashRequested?.Invoke(targetCall.PluginId, targetCall.Id);
    }

    private void OnDeviceMute(string deviceId)
    {
        Guid? pluginId;
        lock (lockObject)
        {
            // Mute targets a plugin, not a call: the plugin of whichever call ResolveTargetPlugin
            // selects.
            pluginId = ResolveTargetPlugin(deviceId);
        }

        if (pluginId == null)
        {
            logger.LogInformation("OnDeviceMute: No target plugin for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(pluginId.Value);
        logger.LogInformation("OnDeviceMute: Routing mute to plugin {PluginName}.", pluginName);
        MuteRequested?.Invoke(pluginId.Value, true);
    }

    private void OnDeviceUnmute(string deviceId)
    {
        Guid? pluginId;
        lock (lockObject)
        {
            pluginId = ResolveTargetPlugin(deviceId);
        }

        if (pluginId == null)
        {
            logger.LogInformation("OnDeviceUnmute: No target plugin for device {DeviceId}.", deviceId);
            return;
        }

        var pluginName = Softphones.PluginGuid.ToDisplayName(pluginId.Value);
        logger.LogInformation("OnDeviceUnmute: Routing unmute to plugin {PluginName}.", pluginName);
        MuteRequested?.Invoke(pluginId.Value, false);
    }

    private IReadOnlyList<ICall> GetDeviceCalls(string deviceId)
    {
        // A device mapped to no plugin yields an empty list without querying the registry.
        var pluginIds = activeDeviceStore.GetPluginsWithDeviceId(deviceId);
        if (pluginIds.Count == 0)
        {
            return Array.Empty<ICall>();
        }

        // GetAll returns calls sorted by LastActivity, oldest first. Filtering keeps that order,
        // which the Find helpers rely on.
        return callRegistry.GetAll()
            .Where(c => pluginIds.Contains(c.PluginId))
            .ToList();
    }

    /// <summary>
    /// LastOrDefault picks the most recently active ringing call.
    /// </summary>
    private static ICall? FindIncomingCall(IReadOnlyList<ICall> deviceCalls)
        => deviceCalls.LastOrDefault(c => c.State == CallState.Incoming);

    /// <summary>
    /// FirstOrDefault picks the least recently active match. For calls A (Active, older) and B
    /// (Active, newer), A is chosen.
    /// </summary>
    private static ICall? FindActiveCall(IReadOnlyList<ICall> deviceCalls)
        => deviceCalls.FirstOrDefault(c => c.State == CallState.Active);

    private static ICall? FindHeldCall(IReadOnlyList<ICall> deviceCalls)
        => deviceCalls.FirstOrDefault(c => c.State == CallState.Held);

    /// <summary>
    /// Returns null when the device has no mapped plugin or none of its calls is Active, Incoming
    /// or Held.
    /// </summary>
    private Guid? ResolveTargetPlugin(string deviceId)
    {
        var deviceCalls = GetDeviceCalls(deviceId);
        var targetCall = FindActiveCall(deviceCalls)
            ?? FindIncomingCall(deviceCalls)
            ?? FindHeldCall(deviceCalls);

        return targetCall?.PluginId;
    }
    /// <inheritdoc/>
    public void Dispose()
    {
        // Later calls return at once. Only the connection-service subscriptions are removed here.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        deviceConnectionService.DeviceConnected -= SubscribeToController;
        deviceConnectionService.DeviceDisconnected -= UnsubscribeFromController;
        logger.LogInformation("Disposed DeviceActionRouter");
    }
}
