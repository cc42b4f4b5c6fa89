/*
 * Keeps each softphone plugin's selected audio device in the active device store and decides
 * whether that selection is activated. A selection is activated when a connected device matches it
 * and the device metadata resolves. Requests from the softphone device manager, and connect,
 * reconnect, disconnect and plugin-unload events from other services, all become store updates
 * made under one lock. ActivateDeviceForPlugin does the matching through FindMatchingDevice and
 * the metadata resolver. DeviceActivated and DeviceDeactivated notifications and audio-routing
 * refreshes are collected inside the lock and issued only after it is released. The constructor
 * subscribes to every event, and Dispose unsubscribes them once.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using CallControl.Calls;
using CallControl.Devices;
using CallControl.Services;
using CallControl.Services.DeviceMetadataResolver;
using CallControl.Services.LcsConnection;
using CallControl.Softphones;
using CallControl.Utilities;

namespace CallControl.ActiveDevices;

public sealed class SoftphoneDeviceActivator : ISoftphoneDeviceActivator, IDisposable
{
    private readonly ILogger<SoftphoneDeviceActivator> logger;
    private readonly IActiveDeviceStore activeDeviceStore;
    private readonly ILcsDeviceFinder deviceFinder;
    private readonly IDeviceMetadataResolver deviceMetadataResolver;
    private readonly IDeviceConnectionService deviceConnectionService;
    private readonly ISoftphoneDeviceManager softphoneDeviceManager;
    private readonly ISoftphonePluginManager softphonePluginManager;
    private readonly ICallManager callManager;
    
    /// <summary>
    /// Set to 1 by the first Dispose call. Each handler reads it through IsDisposed, using a
    /// volatile read, and returns early, so events arriving after disposal do nothing.
    /// </summary>
    private int disposed;
    private bool IsDisposed => Volatile.Read(ref disposed) == 1;

    /// <summary>
    /// Serializes every read-modify sequence on the store across user requests, device events and
    /// plugin unloading. Without it, a connect event could reset or activate a plugin between a
    /// request's write and its matching step.
    /// </summary>
    private readonly object deviceActivationLock = new object();

    // Plugins for which a device is selected automatically rather than by the user.
    // When a device connects, their activated devices are reset and re-evaluated in OnDeviceConnected.
    private static readonly System.Collections.Generic.HashSet<Guid> AutoSwitchPluginGuids =
    [
        PluginGuid.TEAMS,
        PluginGuid.AVAYA_ONE_X_AGENT,
        PluginGuid.AVAYA_WORKPLACE
    ];

    #region Constructor

    public SoftphoneDeviceActivator(
        ILogger<SoftphoneDeviceActivator> logger,
        IActiveDeviceStore activeDeviceStore,
        ILcsDeviceFinder deviceFinder,
        IDeviceMetadataResolver deviceMetadataResolver,
        IDeviceConnectionService deviceConnectionService,
        ISoftphoneDeviceManager softphoneDeviceManager,
        ISoftphonePluginManager softphonePluginManager,
        ICallManager callManager)
    {
        this.logger = logger;
        this.activeDeviceStore      = activeDeviceStore;
        this.deviceFinder           = deviceFinder;
        this.deviceMetadataResolver = deviceMetadataResolver;
        this.deviceConnectionService = deviceConnectionService;
        this.softphoneDeviceManager = softphoneDeviceManager;
        this.softphonePluginManager = softphonePluginManager;
        this.callManager            = callManager;

        softphonePluginManager.PluginUnloading += OnSoftphonePluginUnloading;

        deviceConnectionService.DeviceConnected    += OnDeviceConnected;
        deviceConnectionService.DeviceDisconnected += OnDeviceDisconnected;
        deviceConnectionService.DeviceReconnected  += OnDeviceConnected; // Reconnection is treated as new connection for simplicity

        // The device manager's request events go straight to the public interface methods, so an
        // event-driven request and a direct call take the same path.
        softphoneDeviceManager.ActiveDeviceRequested       += SetActiveDeviceRequested;
        softphoneDeviceManager.DefaultActiveDeviceRequested += SetDefaultActiveDeviceRequested;
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
        // Only the caller that changes the flag from 0 to 1 unsubscribes. A second or concurrent
        // Dispose returns without detaching the handlers again.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;

        softphonePluginManager.PluginUnloading -= OnSoftphonePluginUnloading;

        deviceConnectionService.DeviceConnected    -= OnDeviceConnected;
        deviceConnectionService.DeviceDisconnected -= OnDeviceDisconnected;
        deviceConnectionService.DeviceReconnected  -= OnDeviceConnected;

        softphoneDeviceManager.ActiveDeviceRequested       -= SetActiveDeviceRequested;
        softphoneDeviceManager.DefaultActiveDeviceRequested -= SetDefaultActiveDeviceRequested;

        GC.SuppressFinalize(this);
    }

    #endregion

    #region Internal: exposed for unit tests

    /// <summary>
    /// Drops the unloading plugin's store entry, so it is no longer among the entries the connect
    /// and disconnect handlers iterate. No deactivation notification is sent.
    /// </summary>
    internal void OnSoftphonePluginUnloading(ISoftphonePlugin plugin)
    {
        lock (deviceActivationLock)
        {
            activeDeviceStore.Remove(plugin.PluginGuid);
        }
    }

    /// <summary>
    /// Returns true only when the plugin has a stored selection, a connected device matches it, the
    /// metadata resolver succeeds and the store's SetActivated returns true. Every failure,
    /// including any exception, is logged and returns false. In the shown callers it always runs
    /// inside deviceActivationLock.
    /// </summary>
    internal bool ActivateDeviceForPlugin(Guid pluginGuid)
    {
        try
        {
            var pluginName = PluginGuid.ToDisplayName(pluginGuid);

            var activeDevice = activeDeviceStore.GetActiveDevice(pluginGuid);
            if (activeDevice is null)
            {
                logger.LogError("ActivateDeviceForPlugin({PluginName}) Can't activate device, no device is selected.", pluginName);
                return false;
            }

            // For Webex, Zoom and Jabber the stored serial number or name drives the lookup. For
            // other plugins the stored contents are ignored and only the connection type matters.
            var description = FindMatchingDevice(pluginGuid, activeDevice);
            if (description is null)
            {
                logger.LogInformation("ActivateDeviceForPlugin({PluginName}) Can't activate device. Unsupported device: {DeviceName}", pluginName, activeDevice.DeviceName);
                return false;
            }

            logger.LogInformation("ActivateDeviceForPlugin({PluginName}) Matched device {DeviceName} in device list.", pluginName, description.SystemName);

            // The resolved value is not used here. Only success or failure decides whether
            // activation continues.
            var metadataResult = deviceMetadataResolver.ResolveMetadata(pluginGuid, description);

            if (metadataResult.IsFailure)
            {
                logger.LogError("ActivateDeviceForPlugin({PluginName}) Failed to resolve device metadata: {Error}", pluginName, metadataResult.Error);
                return false;
            }

            return activeDeviceStore.SetActivated(pluginGuid, true);
        }
        catch (Exception ex)
        {
            // The display name is computed again because pluginName was declared inside the try
            // block and is out of scope here.
            logger.LogError(ex, "ActivateDeviceForPlugin({PluginName}) Exception thrown.", PluginGuid.ToDisplayName(pluginGuid));
            return false;
        }
    }

    #endregion

    #region ISoftphoneDeviceActivator interface methods

    /// <summary>
    /// Stores the requested device as the plugin's selection and tries to activate it. On success
    /// it sends DeviceActivated and refreshes call audio routing; on failure it sends
    /// DeviceDeactivated. The stored selection is not cleared when activation fails.
    /// </summary>
    public void SetActiveDeviceRequested(Guid pluginGuid, SoftphoneActiveDeviceInfo deviceInfo)
    {
        if (IsDisposed)
            return;

        // Captured inside the lock; event is fired after releasing it.
        ActiveAudioDeviceInfo? activated = null;
        // Kept separate from activated because one outcome sends neither event. If activation
        // returns true but reading the entry back gives null, activated stays null and this stays
        // false.
        bool shouldDeactivate = false;

        // Release audio for this plugin before switching devices. Called outside the lock intentionally.
        callManager.ReleaseDeviceForPlugin(pluginGuid);

        lock (deviceActivationLock)
        {
            // Overwrites any previous selection for the plugin. The request's SystemPath is stored
            // as DevicePath, and PluginId is taken from the method argument.
            activeDeviceStore.SetActiveDevice(pluginGuid, new ActiveAudioDeviceInfo
            {
                PluginId = pluginGuid,
                DeviceId = deviceInfo.DeviceId,
                DeviceName = deviceInfo.DeviceName,
                DevicePath = deviceInfo.SystemPath,
                DevicePid = deviceInfo.DevicePid,
                SerialNumber = deviceInfo.SerialNumber
            });

            // Runs under the same lock as the write, so no device event can replace or reset the
            // entry between storing it and matching it.
            var result = ActivateDeviceForPlugin(pluginGuid);

            if (result)
            {
                // Reads the entry back so the event carries the stored values rather than the raw
                // request.
                activated = activeDeviceStore.GetActiveDevice(pluginGuid);
            }
            else
            {
                logger.LogInformation("SetActiveDeviceRequested({PluginName}) Device not activated. Deactivating.", PluginGuid.ToDisplayName(pluginGuid));
                shouldDeactivate = true;
            }
        }

        // Fire event after lock is released — consumers may call back into this class.
        if (activated is not null)
        {
            // Maps the stored entry back to SoftphoneActiveDeviceInfo, turning DevicePath into
            // SystemPath. DeviceActivated's bool result is ignored.
            softphoneDeviceManager.DeviceActivated(new SoftphoneActiveDeviceInfo
            {
                DeviceId     = activated.DeviceId,
                DeviceName   = activated.DeviceName,
                DevicePid    = activated.DevicePid,
                SerialNumber = activated.SerialNumber,
                SystemPath   = activated.DevicePath
            }, pluginGuid);
            // Routing is refreshed only after a successful activation, and only after the device
            // manager has been told.
            callManager.RefreshCallAudioRouting(pluginGuid);
        }
        else if (shouldDeactivate)
        {
            softphoneDeviceManager.DeviceDeactivated(pluginGuid);
        }
    }

    /// <summary>
    /// Replaces the plugin's selection with a freshly constructed ActiveAudioDeviceInfo, then
    /// applies the plugin's matching rule. Teams gets the last connected USB device, and plugins
    /// without a specific rule get the last connected device of any supported type. Webex, Zoom and
    /// Jabber look up whatever serial number and name a new info carries. Unlike
    /// SetActiveDeviceRequested, a failed activation sends no DeviceDeactivated.
    /// </summary>
    public void SetDefaultActiveDeviceRequested(Guid pluginGuid)
    {
        if (IsDisposed)
            return;

        ActiveAudioDeviceInfo? activated = null;

        // Release device resources outside the lock for the same reason as SetActiveDeviceRequested.
        callManager.ReleaseDeviceForPlugin(pluginGuid);

        lock (deviceActivationLock)
        {
            activeDeviceStore.SetActiveDevice(pluginGuid, new ActiveAudioDeviceInfo());

            var result = ActivateDeviceForPlugin(pluginGuid);

            if (result)
                activated = activeDeviceStore.GetActiveDevice(pluginGuid);
        }

        // Only success produces an event. On failure the empty entry stays stored and no one is
        // notified.
        if (activated is not null)
        {
            softphoneDeviceManager.DeviceActivated(new SoftphoneActiveDeviceInfo
            {
                DeviceId     = activated.DeviceId,
                DeviceName   = activated.DeviceName,
                DevicePid    = activated.DevicePid,
                SerialNumber = activated.SerialNumber,
                SystemPath   = activated.DevicePath
            }, pluginGuid);
            callManager.RefreshCallAudioRouting(pluginGuid);
        }
    }

    #endregion

    #region Private helpers

    /// <summary>
    /// Returns the matching device descriptor for the given plugin and active device info, or null if no match found.
    /// </summary>
    internal LcsDeviceDescriptor? FindMatchingDevice(Guid pluginGuid, ActiveAudioDeviceInfo activeDevice)
    {
        // Example: with a null or empty serial number, the serial lookup returns null without
        // querying the finder, so the name lookup decides. A serial number that no connected
        // device has also falls through to the name via ??.
        if (pluginGuid == PluginGuid.WEBEX)
        {
            // First try by serial number (exact match, most reliable)
            return FindDeviceBySerialNumber(activeDevice.SerialNumber)
                   // Then by name (serial number may be empty for Webex)
                   ?? FindDeviceByName(activeDevice.DeviceName);
        }

        if (pluginGuid == PluginGuid.ZOOM || pluginGuid == PluginGuid.JABBER)
        {
            // Zoom and Jabber: match by device name only.
            return FindDeviceByName(activeDevice.DeviceName);
        }

        // The stored name and serial number are ignored, so a Teams selection always resolves to
        // whatever the finder reports as the last connected USB device.
        if (pluginGuid == PluginGuid.TEAMS)
        {
            // Teams is restricted to USB-connected devices.
            return FindDeviceByConnectionType(SupportedDeviceConnectionType.USB);
        }

        // Any plugin not listed above ignores its stored name and serial number and takes the last
        // connected device of any supported connection type.
        return FindDeviceByConnectionType(SupportedDeviceConnectionType.All);
    }

    /// <summary>
    /// A null or empty serial number returns null without querying the finder. A failed Result also
    /// becomes null, and its error text is discarded.
    /// </summary>
    private LcsDeviceDescriptor? FindDeviceBySerialNumber(string serialNumber)
    {
        if (string.IsNullOrEmpty(serialNumber))
            return null;

        var result = deviceFinder.FindConnectedDeviceBySerialNumber(serialNumber);
        return result.IsSuccess ? result.Value : null;
    }

    /// <summary>
    /// Same null handling as the serial number lookup, applied to the device name.
    /// </summary>
    private LcsDeviceDescriptor? FindDeviceByName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        var result = deviceFinder.FindConnectedDeviceByName(name);
        return result.IsSuccess ? result.Value : null;
    }

    /// <summary>
    /// There is no input to check. A failed lookup becomes null, and its error text is dropped.
    /// </summary>
    private LcsDeviceDescriptor? FindDeviceByConnectionType(SupportedDeviceConnectionType connectionType)
    {
        var result = deviceFinder.FindLastConnectedDeviceByConnectionType(connectionType);
        return result.IsSuccess ? result.Value : null;
    }
    
    /// <summary>
    /// Handles both connect and reconnect events, and the deviceId is only logged. It first resets
    /// every activated auto-switch plugin, then tries activation for each plugin the store lists as
    /// inactive. Successful activations are announced after the lock; failed attempts send no
    /// notification. Example: Teams is activated on one headset and a second USB headset connects.
    /// Teams is reset, and then the last connected USB device the finder reports is matched.
    /// </summary>
    private void OnDeviceConnected(string deviceId)
    {
        if (IsDisposed)
            return;

        logger.LogInformation("OnDeviceConnected: Device {DeviceId} connected. Refreshing active devices for all plugins.", deviceId);

        var activatedPlugins = new System.Collections.Generic.List<(Guid PluginGuid, ActiveAudioDeviceInfo)>();
        lock (deviceActivationLock)
        {
            // ToList takes a copy of the plugin list before the loop below modifies the store
            // entries it came from.
            var autoSwitchPluginGuidsToReset = activeDeviceStore.GetPluginsWithActivatedDevices().Where(pg => AutoSwitchPluginGuids.Contains(pg)).ToList();
            foreach (var plugin in autoSwitchPluginGuidsToReset)
            {
                logger.LogInformation("OnDeviceConnected: Deactivating auto-switch plugin {PluginName} for re-evaluation.", PluginGuid.ToDisplayName(plugin));
                // Both the selection and the flag are reset, so re-evaluation starts from an empty
                // selection, as in SetDefaultActiveDeviceRequested.
                activeDeviceStore.SetActiveDevice(plugin, new ActiveAudioDeviceInfo());
                activeDeviceStore.SetActivated(plugin, false);
            }

            // Fetched after the reset loop, so the list reflects the auto-switch plugins just
            // deactivated.
            var pluginGuids = activeDeviceStore.GetPluginsWithInactiveDevices();

            foreach (var pluginGuid in pluginGuids)
            {
                var result = ActivateDeviceForPlugin(pluginGuid);

                if (!result)
                    continue;

                // Reads the entry again so the announced info is the one stored during activation.
                var activated = activeDeviceStore.GetActiveDevice(pluginGuid);
                if (activated is not null)
                    activatedPlugins.Add((pluginGuid, activated));
            }
        }

        foreach (var (pluginGuid, activated) in activatedPlugins)
        {
            softphoneDeviceManager.DeviceActivated(new SoftphoneActiveDeviceInfo
            {
                DeviceId     = activated.DeviceId,
                DeviceName   = activated.DeviceName,
                DevicePid    = activated.DevicePid,
                SerialNumber = activated.SerialNumber,
                SystemPath   = activated.DevicePath
            }, pluginGuid);
            callManager.RefreshCallAudioRouting(pluginGuid);
        }
    }

    /// <summary>
    /// Compares the disconnected id with each plugin's stored DeviceId, ignoring case, so a stored
    /// "ABC" matches an event for "abc". On a match it clears the activated flag and keeps the
    /// selection. DeviceDeactivated is sent after the lock, only for plugins where SetActivated
    /// returned true.
    /// </summary>
    private void OnDeviceDisconnected(string deviceId)
    {
        if (IsDisposed)
            return;

        logger.LogInformation("OnDeviceDisconnected: Device {DeviceId} disconnected. Refreshing active devices for all plugins.", deviceId);

        // Collect plugins whose active device was disconnected, deactivate them,
        // then fire events after releasing the lock so consumers can safely call back in.
        var disconnectedPluginGuids = new System.Collections.Generic.List<Guid>();

        lock (deviceActivationLock)
        {
            foreach (var (pluginGuid, activeDevice) in activeDeviceStore.GetAllActiveDevices())
            {
                if (!string.Equals(activeDevice.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only a true return adds the plugin to the notification list, so a false result
                // from the store sends no DeviceDeactivated.
                if (activeDeviceStore.SetActivated(pluginGuid, false))
                {
                    logger.LogInformation("OnDeviceDisconnected: Deactivating device for plugin {PluginName} due to disconnection.",
                        PluginGuid.ToDisplayName(pluginGuid));
                    disconnectedPluginGuids.Add(pluginGuid);
                }
            }
        }

        // Fire event after lock is released — consumers may call back into this class.
        foreach (var pluginGuid in disconnectedPluginGuids)
        {
            softphoneDeviceManager.DeviceDeactivated(pluginGuid);
        }
    }

    #endregion
}
