/*
 * Relays softphone plugin activity in both directions. Events raised by each loaded plugin are
 * re-raised as this class's own events, except status changes, which are published on the event
 * bus. Command calls addressed by plugin Guid are forwarded to the matching plugin. The
 * subscribedPlugins dictionary ties both sides together: a plugin is added when its handlers are
 * attached, removed when they are detached, and every command looks its target up there. The
 * constructor hooks the manager's load and unload notifications before attaching to the plugins
 * already loaded, and Dispose undoes these steps once.
 */
using System.Collections.Concurrent;
using CallControl.Events;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace CallControl.Softphones;

/// <summary>
/// Service that bridges plugin softphone events to the rest of the application.
/// Exposes ISoftphonePluginsEvents for subscribers and ISoftphonePluginsCommands for command routing.
/// </summary>
public class SoftphonePluginsBridge : ISoftphonePluginsEvents, ISoftphonePluginsCommands, ISoftphoneDeviceManager, IDisposable
{
    private readonly ILogger<SoftphonePluginsBridge> logger;
    private readonly ISoftphonePluginManager softphonePluginManager;
    private readonly ISoftphonePluginsQuery softphonePluginsQuery;
    /// <summary>
    /// Created in the constructor, used only to publish PluginStatusChanged messages, and disposed
    /// as the last stage of Dispose.
    /// </summary>
    private readonly ISubscription subscription;

    // Tracks plugins that currently have SoftphonePluginsBridge subscribed.
    // Keyed by PluginGuid.
    private readonly ConcurrentDictionary<Guid, ISoftphonePlugin> subscribedPlugins = new();

    // Prevents double-Dispose.
    private int disposed;

    /// <summary>
    /// Initializes a new instance of the SoftphonePluginsBridge class.
    /// </summary>
    public SoftphonePluginsBridge(
        IBus eventBus,
        ILogger<SoftphonePluginsBridge> logger,
        ISoftphonePluginManager softphonePluginManager,
        ISoftphonePluginsQuery softphonePluginsQuery)
    {
        this.logger = logger;
        this.softphonePluginManager = softphonePluginManager;
        this.softphonePluginsQuery = softphonePluginsQuery;
        // The subscription must exist before any plugin handler is attached, because
        // OnPluginStatusChanged publishes through it.
        subscription = eventBus.Subscribe(nameof(SoftphonePluginsBridge));

        // Lifecycle handlers are attached before the current plugin list is read, so a plugin
        // loaded in between is not missed. If it is both announced and listed, TryAdd in
        // RegisterPluginListeners keeps it from being hooked twice.
        this.softphonePluginManager.PluginLoaded += OnPluginLoaded;
        this.softphonePluginManager.PluginUnloading += OnPluginUnloading;

        // Subscribe to all currently loaded plugins
        foreach (ISoftphonePlugin softphonePlugin in this.softphonePluginsQuery.GetPluginList())
        {
            RegisterPluginListeners(softphonePlugin);
        }
    }

    /// <summary>
    /// For the two-Guid events the first argument is the plugin Guid and the second the call Guid,
    /// passed through unchanged by the plugin handlers below.
    /// </summary>
    public event Action<Guid, Guid>? IncomingCallRinging;
    public event Action<Guid, Guid>? OutgoingCallStarted;
    public event Action<Guid, Guid>? CallAccepted;
    public event Action<Guid, Guid>? CallAcceptedOrDeclined;
    public event Action<Guid, Guid>? CallEnded;
    public event Action<Guid, Guid>? EndCallConfirmationShowed;
    public event Action<Guid, Guid>? CallHeld;
    public event Action<Guid, Guid>? CallResumed;
    public event Action<Guid>? CallMuted;
    public event Action<Guid>? CallUnmuted;
    /// <summary>
    /// Raised when a plugin reports that all its calls ended, and also by OnPluginUnloading just
    /// before a plugin's handlers are removed.
    /// </summary>
    public event Action<Guid>? AllCallsEnded;
    /// <summary>
    /// Carries the device a plugin selected, built in OnPluginDeviceSelected;
    /// DefaultActiveDeviceRequested by contrast carries only the plugin Guid.
    /// </summary>
    public event Action<Guid, SoftphoneActiveDeviceInfo>? ActiveDeviceRequested;
    public event Action<Guid>? DefaultActiveDeviceRequested;

    private void OnPluginLoaded(ISoftphonePlugin plugin)
    {
        RegisterPluginListeners(plugin);
    }

    private void OnPluginUnloading(ISoftphonePlugin plugin)
    {
        // Force end all calls before unsubscribing, so downstream consumers receive
        // call-ended signal even if the softphone process didn't send hangup events.
        AllCallsEnded?.Invoke(plugin.PluginGuid);

        // Once the plugin is removed from subscribedPlugins, later commands for its Guid find
        // nothing and do nothing.
        UnregisterPluginListeners(plugin);
    }

    /// <summary>
    /// Entries are keyed by Guid, not by object. A second plugin object reporting a Guid that is
    /// already present is skipped entirely, and its events are not relayed.
    /// </summary>
    private void RegisterPluginListeners(ISoftphonePlugin plugin)
    {
        // Keyed by PluginGuid.
        if (!subscribedPlugins.TryAdd(plugin.PluginGuid, plugin))
        {
            return; // Already registered for this instance
        }

        // Fifteen handlers are attached here; UnregisterPluginListeners must detach the same set,
        // or the plugin keeps calling into this object after removal.
        plugin.Muted += OnPluginMuted;
        plugin.Unmuted += OnPluginUnmuted;
        plugin.IncomingCallRinging += OnPluginIncomingCall;
        plugin.OutgoingCallStarted += OnPluginOutgoingCall;
        plugin.CallAccepted += OnPluginAcceptCall;
        plugin.CallAcceptedOrDeclined += OnPluginAcceptedOrDeclinedCall;
        plugin.CallEnded += OnPluginEndCall;
        plugin.EndCallConfirmationShowed += OnPluginEndCallConfirmationShowed;
        plugin.CallHeld += OnPluginHoldCall;
        plugin.CallResumed += OnPluginResumeCall;
        plugin.AllCallsEnded += OnPluginEndAllCalls;
        plugin.DeviceSelected += OnPluginDeviceSelected;
        plugin.StatusChanged += OnPluginStatusChanged;
        plugin.DeviceReset += OnPluginDeviceReset;
        plugin.ActiveDeviceRequested += OnPluginActiveDeviceRequested;
    }

    /// <summary>
    /// Detaches from the instance stored in the dictionary rather than the argument, so the
    /// handlers come off the object they were attached to. A Guid that is not present is ignored,
    /// so a second call for the same plugin does nothing.
    /// </summary>
    private void UnregisterPluginListeners(ISoftphonePlugin plugin)
    {
        // Remove by PluginGuid.
        if (!subscribedPlugins.TryRemove(plugin.PluginGuid, out ISoftphonePlugin? removedPlugin))
        {
            return; // Was not registered
        }

        removedPlugin.Muted -= OnPluginMuted;
        removedPlugin.Unmuted -= OnPluginUnmuted;
        removedPlugin.IncomingCallRinging -= OnPluginIncomingCall;
        removedPlugin.OutgoingCallStarted -= OnPluginOutgoingCall;
        removedPlugin.CallAccepted -= OnPluginAcceptCall;
        removedPlugin.CallAcceptedOrDeclined -= OnPluginAcceptedOrDeclinedCall;
        removedPlugin.CallEnded -= OnPluginEndCall;
        removedPlugin.EndCallConfirmationShowed -= OnPluginEndCallConfirmationShowed;
        removedPlugin.CallHeld -= OnPluginHoldCall;
        removedPlugin.CallResumed -= OnPluginResumeCall;
        removedPlugin.AllCallsEnded -= OnPluginEndAllCalls;
        removedPlugin.DeviceSelected -= OnPluginDeviceSelected;
        removedPlugin.StatusChanged -= OnPluginStatusChanged;
        removedPlugin.DeviceReset -= OnPluginDeviceReset;
        removedPlugin.ActiveDeviceRequested -= OnPluginActiveDeviceRequested;
    }

    /// <summary>
    /// All command methods follow this pattern. They look the plugin up by Guid and do nothing if
    /// it is not registered. If the plugin call throws, they log with the display name instead of
    /// rethrowing. Callers therefore get no signal that a command was dropped or failed.
    /// </summary>
    public void AnswerCall(Guid pluginId, Guid callId)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendAnswerCallRequest(callId);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "AnswerCall() exception for pluginId: {PluginName}, callId: {CallId}",
                PluginGuid.ToDisplayName(pluginId),
                callId);
        }
    }

    public void EndCall(Guid pluginId, Guid callId)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendEndCallRequest(callId);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "EndCall() exception for pluginId: {PluginName}, callId: {CallId}",
                PluginGuid.ToDisplayName(pluginId),
                callId);
        }
    }

    public void HoldCall(Guid pluginId, Guid callId)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendHoldCallRequest(callId);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "HoldCall() exception for pluginId: {PluginName}, callId: {CallId}",
                PluginGuid.ToDisplayName(pluginId),
                callId);
        }
    }

    public void Flash(Guid pluginId, Guid callId)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendFlashRequest(callId);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "Flash() exception for pluginId: {PluginName}, callId: {CallId}",
                PluginGuid.ToDisplayName(pluginId),
                callId);
        }
    }

    public void ResumeCall(Guid pluginId, Guid callId)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendResumeCallRequest(callId);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "ResumeCall() exception for pluginId: {PluginName}, callId: {CallId}",
                PluginGuid.ToDisplayName(pluginId),
                callId);
        }
    }

    public void RejectCall(Guid pluginId, Guid callId)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendRejectCallRequest(callId);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "RejectCall() exception for pluginId: {PluginName}, callId: {CallId}",
                PluginGuid.ToDisplayName(pluginId),
                callId);
        }
    }

    /// <summary>
    /// Mute is sent to the plugin as a whole, not to a call, so no call Guid is involved.
    /// </summary>
    public void SetMute(Guid pluginId, bool isMuted)
    {
        try
        {
            subscribedPlugins.TryGetValue(pluginId, out ISoftphonePlugin? plugin);
            plugin?.SendSetMuteRequest(isMuted);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "SetMute() exception for pluginId: {PluginName}, isMuted: {IsMuted}",
                PluginGuid.ToDisplayName(pluginId),
                isMuted);
        }
    }

    /// <summary>
    /// Returns false when no plugin is registered for the Guid, otherwise whatever SetActiveDevice
    /// reports. Unlike the command methods it has no try/catch, so an exception from the plugin
    /// reaches the caller.
    /// </summary>
    public bool DeviceActivated(SoftphoneActiveDeviceInfo device, Guid pluginGuid)
    {
        subscribedPlugins.TryGetValue(pluginGuid, out ISoftphonePlugin? plugin);
        if (plugin == null)
        {
            return false;
        }

        return plugin.SetActiveDevice(device);
    }

    public void DeviceDeactivated(Guid pluginGuid)
    {
        subscribedPlugins.TryGetValue(pluginGuid, out ISoftphonePlugin? plugin);
        // An unknown Guid leaves plugin null, and the call is skipped without any result or log.
        plugin?.ResetActiveDevice();
    }

    public void Dispose()
    {
        // Only the first caller, even across threads, sees 0 here and runs the teardown; every
        // later call returns at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Each stage has its own try/catch, so a failure in one stage is logged and the next stage
        // still runs.
        try
        {
            // Lifecycle handlers come off first, so the manager stops adding plugins through
            // OnPluginLoaded before the existing ones are removed.
            softphonePluginManager.PluginLoaded -= OnPluginLoaded;
            softphonePluginManager.PluginUnloading -= OnPluginUnloading;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Dispose() exception while unsubscribing plugin lifecycle handlers");
        }

        try
        {
            // A snapshot is iterated because UnregisterPluginListeners removes entries from
            // subscribedPlugins during the loop.
            List<ISoftphonePlugin> pluginsSnapshot = subscribedPlugins.Values.ToList();
            foreach (var softphonePlugin in pluginsSnapshot)
            {
                UnregisterPluginListeners(softphonePlugin);
            }

            subscribedPlugins.Clear();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Dispose() exception while unregistering plugin listeners");
        }

        try
        {
            subscription.Dispose();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Dispose() exception while disposing subscription");
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The call and mute handlers below only re-raise with the same arguments and have no
    /// try/catch, so an exception thrown by a subscriber propagates back into the plugin that
    /// raised the event.
    /// </summary>
    private void OnPluginIncomingCall(Guid pluginId, Guid callId)
    {
        IncomingCallRinging?.Invoke(pluginId, callId);
    }

    private void OnPluginOutgoingCall(Guid pluginId, Guid callId)
    {
        OutgoingCallStarted?.Invoke(pluginId, callId);
    }

    private void OnPluginAcceptCall(Guid pluginId, Guid callId)
    {
        CallAccepted?.Invoke(pluginId, callId);
    }

    private void OnPluginAcceptedOrDeclinedCall(Guid pluginId, Guid callId)
    {
        CallAcceptedOrDeclined?.Invoke(pluginId, callId);
    }

    private void OnPluginEndCall(Guid pluginId, Guid callId)
    {
        CallEnded?.Invoke(pluginId, callId);
    }

    private void OnPluginEndCallConfirmationShowed(Guid pluginId, Guid callId)
    {
        EndCallConfirmationShowed?.Invoke(pluginId, callId);
    }

    private void OnPluginHoldCall(Guid pluginId, Guid callId)
    {
        CallHeld?.Invoke(pluginId, callId);
    }

    private void OnPluginResumeCall(Guid pluginId, Guid callId)
    {
        CallResumed?.Invoke(pluginId, callId);
    }

    private void OnPluginMuted(Guid pluginId)
    {
        CallMuted?.Invoke(pluginId);
    }

    private void OnPluginUnmuted(Guid pluginId)
    {
        CallUnmuted?.Invoke(pluginId);
    }

    /// <summary>
    /// Maps the plugin's selection to SoftphoneActiveDeviceInfo, turning each null string into an
    /// empty one and copying DevicePath into SystemPath, then raises ActiveDeviceRequested with the
    /// plugin Guid. For example, a selection with DeviceName null and DevicePid 5 yields DeviceName
    /// "" and DevicePid 5. Logging and raising share one try/catch, so a subscriber's exception is
    /// logged here.
    /// </summary>
    private void OnPluginDeviceSelected(SoftphoneSelectedDevice selected)
    {
        try
        {
            logger.LogInformation(
                "OnPluginDeviceSelected()\nPluginId: {PluginName},\nDeviceName: {DeviceName},\nDeviceId: {DeviceId},\nDevicePath: {DevicePath},\nDevicePid: {DevicePid}\nSerialNumber: {SerialNumber}",
                PluginGuid.ToDisplayName(selected.PluginId),
                selected.DeviceName ?? string.Empty,
                selected.DeviceId ?? string.Empty,
                selected.DevicePath ?? string.Empty,
                selected.DevicePid,
                selected.SerialNumber ?? string.Empty);

            // Build device descriptor
            SoftphoneActiveDeviceInfo info = new SoftphoneActiveDeviceInfo
            {
                DeviceName = selected.DeviceName ?? string.Empty,
                DeviceId = selected.DeviceId ?? string.Empty,
                SystemPath = selected.DevicePath ?? string.Empty,
                DevicePid = selected.DevicePid,
                SerialNumber = selected.SerialNumber ?? string.Empty
            };

            // publish event
            ActiveDeviceRequested?.Invoke(selected.PluginId, info);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "OnPluginDeviceSelected() exception");
        }
    }

    /// <summary>
    /// Only logs: a device reset from a plugin raises no event and changes no state here.
    /// </summary>
    private void OnPluginDeviceReset(Guid pluginId, string deviceId)
    {
        try
        {
            logger.LogInformation(
                "OnPluginDeviceReset pluginId: {PluginName} deviceId: {DeviceId}",
                PluginGuid.ToDisplayName(pluginId),
                deviceId);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "OnPluginDeviceReset() exception");
        }
    }

    /// <summary>
    /// This is the only handler that publishes on the event bus instead of raising a C# event. The
    /// message carries the plugin's connected and enabled flags unchanged.
    /// </summary>
    private void OnPluginStatusChanged(Guid pluginId, bool isConnected, bool isEnabled)
    {
        try
        {
            logger.LogInformation(
                "OnPluginStatusChanged pluginId: {PluginName}",
                PluginGuid.ToDisplayName(pluginId));

            subscription.Publish(new PluginStatusChanged
            {
                PluginId = pluginId,
                IsConnected = isConnected,
                IsEnabled = isEnabled
            });
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "OnPluginStatusChanged() exception");
        }
    }

    /// <summary>
    /// Unlike the call handlers, a subscriber's exception from AllCallsEnded is caught and logged
    /// here instead of reaching the plugin.
    /// </summary>
    private void OnPluginEndAllCalls(Guid pluginId)
    {
        try
        {
            logger.LogInformation(
                "OnPluginEndAllCalls pluginId: {PluginName}",
                PluginGuid.ToDisplayName(pluginId));

            AllCallsEnded?.Invoke(pluginId);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "OnPluginEndAllCalls() exception");
        }
    }

    /// <summary>
    /// Turns the plugin's request into DefaultActiveDeviceRequested, which carries only the Guid;
    /// no device is chosen in this class.
    /// </summary>
    private void OnPluginActiveDeviceRequested(Guid pluginId)
    {
        try
        {
            logger.LogInformation(
                "OnPluginActiveDeviceRequested pluginId: {PluginName}",
                PluginGuid.ToDisplayName(pluginId));

            DefaultActiveDeviceRequested?.Invoke(pluginId);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "OnPluginActiveDeviceRequested() exception");
        }
    }
}
