/*
 * Connects the LCS client service and the device connection service to the device repository, the
 * softphone plugin manager and three public setting events. Start attaches handlers and then
 * starts the client; Stop stops the client and then detaches them; Dispose runs Stop once and
 * disposes the client. When the client registers, the handler sends a setting filter, the
 * softphone list and each softphone's status, then asks for the device list and for each connected
 * device's settings. Setting replies are routed by name to a parser, and each non-null result is
 * raised as an event. Every handler catches and logs its own exceptions, so none leaves the
 * handler that raised it.
 */
using CallControl.Devices;
using CallControl.Services.LcsConnection;
using CallControl.Softphones;

using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;

using Microsoft.Extensions.Logging;

namespace CallControl.Services.LcsEventHandler;

/// <summary>
/// Default implementation of <see cref="ILcsEventHandler"/>.
/// </summary>
/// <param name="logger">Logger used by the event handler.</param>
/// <param name="lcsDeviceRepository">Repository used to track LCS devices.</param>
/// <param name="pluginManager">Manager used to enable/disable softphone plugins based on LCS state.</param>
/// <param name="pluginStateTracker">Tracker of plugin connection state.</param>
/// <param name="lcsClientService">LCS client service used for messaging and event subscriptions.</param>
/// <param name="deviceConnectionService">Service that reports connected and reconnected devices.</param>
public sealed class LcsEventHandler(
    ILogger<LcsEventHandler> logger,
    ILcsDeviceRepository lcsDeviceRepository,
    ISoftphonePluginManager pluginManager,
    ISoftphonePluginsStateTracker pluginStateTracker,
    ILcsClientService lcsClientService,
    IDeviceConnectionService deviceConnectionService)
    : ILcsEventHandler
{
    /// <summary>
    /// 0 or 1, set by Interlocked.Exchange in Dispose so that the dispose body runs at most once,
    /// even when calls overlap.
    /// </summary>
    private int disposed;
    /// <summary>
    /// 0 or 1, flipped only by CompareExchange, so only one of several concurrent Start or Stop
    /// calls makes the transition.
    /// </summary>
    private int started;

    /// <inheritdoc />
    public event Action? ClientRegistered;

    /// <inheritdoc />
    public event Action<HeadsetCallStatusChanged>? HeadsetCallStatusChanged;

    /// <inheritdoc />
    public event Action<QuickDisconnectAction>? QuickDisconnectHoldResume;

    /// <inheritdoc />
    public event Action<KeepLinkUpSettingChanged>? KeepLinkUpSettingChanged;

    /// <inheritdoc />
    public string AppName => lcsClientService.AppName;

    /// <inheritdoc />
    public string ServiceName => lcsClientService.ServiceName;

    /// <inheritdoc />
    public string ServiceVersion => lcsClientService.ServiceVersion;

    /// <inheritdoc />
    public void Start()
    {
        // CompareExchange returns the previous value. Two Start calls: the first sees 0 and stores
        // 1, the second sees 1 and only logs a warning.
        if (Interlocked.CompareExchange(ref started, 1, 0) == 1)
        {
            logger.LogWarning("LCS client connection already started");
            return;
        }

        logger.LogInformation("Starting LCS client connection");
        // Handlers are attached before lcsClientService.Start, so events raised as soon as the
        // client starts already have a subscriber.
        lcsClientService.ClientRegistered += HandleClientRegistered;
        lcsClientService.DeviceListReceived += HandleDeviceList;
        lcsClientService.DeviceUpdatedReceived += HandleDeviceUpdated;
        lcsClientService.DeviceAttachedReceived += HandleDeviceAttached;
        lcsClientService.DeviceDetachedReceived += HandleDeviceDetached;
        lcsClientService.SoftphonesRegisteredReceived += HandleSoftphonesRegistered;
        lcsClientService.SoftphoneControlReceived += HandleSoftphoneControl;
        lcsClientService.DeviceSettingReceived += HandleDeviceSetting;

        // Connect and reconnect share one handler, because both only need the device's current
        // settings requested again.
        deviceConnectionService.DeviceConnected += HandleDeviceConnected;
        deviceConnectionService.DeviceReconnected += HandleDeviceConnected;

        lcsClientService.Start();
    }

    /// <inheritdoc />
    public void Stop()
    {
        // Proceeds only when started was 1 and resets it to 0, so a later Start can subscribe
        // again.
        if (Interlocked.CompareExchange(ref started, 0, 1) == 0)
        {
            logger.LogWarning("LCS client connection already stopped");
            return;
        }

        logger.LogInformation("Stopping LCS client connection");
        lcsClientService.Stop();

        lcsClientService.ClientRegistered -= HandleClientRegistered;
        lcsClientService.DeviceListReceived -= HandleDeviceList;
        lcsClientService.DeviceUpdatedReceived -= HandleDeviceUpdated;
        lcsClientService.DeviceAttachedReceived -= HandleDeviceAttached;
        lcsClientService.DeviceDetachedReceived -= HandleDeviceDetached;
        lcsClientService.SoftphonesRegisteredReceived -= HandleSoftphonesRegistered;
        lcsClientService.SoftphoneControlReceived -= HandleSoftphoneControl;
        lcsClientService.DeviceSettingReceived -= HandleDeviceSetting;

        deviceConnectionService.DeviceConnected -= HandleDeviceConnected;
        deviceConnectionService.DeviceReconnected -= HandleDeviceConnected;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Stop also detaches from deviceConnectionService, which this class does not dispose. If
        // Start was never called, Stop only logs a warning.
        Stop();
        lcsClientService.Dispose();
    }

    /// <summary>
    /// Steps run in a fixed order: filter, softphone registration, statuses, device list, settings
    /// requests, and then the ClientRegistered event. Subscribers are told only after every request
    /// has been sent.
    /// </summary>
    private void HandleClientRegistered()
    {
        try
        {
            logger.LogInformation("Registering softphones.");

            // Register our device setting filter.
            var filter = new ModifyDeviceSettingUpdateFilter();
            // These three names are the ones HandleDeviceSetting switches on.
            filter.SettingNames =
            [
                "Headset Call Status",
                "Quick Disconnect Hold Resume",
                KeepLinkUpSettingParser.KeepLinkUpSettingName,
            ];

            lcsClientService.SendModifyDeviceSettingUpdateFilter(filter);

            // One snapshot feeds both loops, so the registration and the status messages describe
            // the same set of plugins.
            ICollection<PluginState> states = pluginStateTracker.GetAllStates();
            var registered = new RegisterSoftphones();
            foreach (PluginState state in states)
            {
                // The plugin GUID is sent as its string form, the same form
                // HandleSoftphonesRegistered and HandleSoftphoneControl parse back.
                registered.Softphones.Add(
                    new RegisterSoftphonesEntry { Id = state.Guid.ToString(), DisplayName = state.Name }
                );
            }

            lcsClientService.SendRegisterSoftphones(registered);

            foreach (PluginState state in states)
            {
                var softphoneStatus = new SoftphoneStatus
                {
                    Id = state.Guid.ToString(),
                    Enabled = state.IsEnabled,
                    Connected = state.IsConnectedToSoftphoneProcess,
                };
                // One status message per plugin, sent only after the whole list has been
                // registered.
                lcsClientService.SendSoftphoneStatus(softphoneStatus);
            }

            // Ask for the devices, which the service otherwise sends only when they change.
            lcsClientService.SendGetDeviceList();

            // Request the current settings of every connected device.
            foreach (string deviceId in deviceConnectionService.GetConnectedDeviceIds())
            {
                // An exception for one device ends the loop early and skips ClientRegistered. The
                // catch below logs it.
                RequestCurrentDeviceSettings(deviceId);
            }

            ClientRegistered?.Invoke();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleClientRegistered() exception occurred");
        }
    }

    private void HandleDeviceList(DeviceList deviceList)
    {
        try
        {
            // Replaces the repository contents with the received list. The per-device handlers
            // below update single entries.
            lcsDeviceRepository.SetDevices(deviceList);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleDeviceList() exception occurred.");
        }
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        try
        {
            lcsDeviceRepository.UpdateDevice(deviceUpdated);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleDeviceUpdated() exception occurred.");
        }
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        try
        {
            // Any failure in the repository call is logged and not rethrown, like the other
            // repository handlers.
            lcsDeviceRepository.AddDevice(deviceAttached);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleDeviceAttached() exception occurred.");
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        try
        {
            lcsDeviceRepository.RemoveDevice(deviceDetached);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleDeviceDetached() exception occurred.");
        }
    }

    private void HandleSoftphonesRegistered(SoftphonesRegistered registeredPlugins)
    {
        try
        {
            // Each entry is handled on its own, so an entry with a bad id does not stop the
            // others.
            var list = registeredPlugins.Softphones;
            foreach (SoftphonesRegisteredEntry item in list)
            {
                Guid pluginGuid;
                try
                {
                    // Guid.Parse throws on malformed text. With an id of "abc", the catch logs a
                    // warning and moves on to the next entry.
                    pluginGuid = Guid.Parse(item.Id);
                }
                catch (Exception)
                {
                    logger.LogWarning(
                        "HandleSoftphonesRegistered : Plugin id not a GUID: {@itemId}, ignored.",
                        item.Id
                    );
                    continue;
                }

                bool isEnabled = item.Enabled;
                // The bool returned by EnablePlugin or DisablePlugin is only logged, as "Status
                // changed".
                bool isStatusChanged = isEnabled
                    ? pluginManager.EnablePlugin(pluginGuid)
                    : pluginManager.DisablePlugin(pluginGuid);

                logger.LogInformation(
                    "Setting plugin state: {PluginName}: enabled={@isEnabled}. Status changed: {@isChanged}.",
                    PluginGuid.ToDisplayName(pluginGuid),
                    isEnabled,
                    isStatusChanged
                );
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleSoftphonesRegistered failed");
        }
    }

    private void HandleSoftphoneControl(SoftphoneControl softControl)
    {
        try
        {
            logger.LogInformation(
                "SoftphoneControl LCS message received - pluginId = {@Id}, isEnabled = {@Enabled}",
                softControl.Id,
                softControl.Enabled
            );
            // TryParse avoids an exception here: a message with an invalid id is logged and
            // dropped before any plugin call.
            if (Guid.TryParse(softControl.Id, out Guid pluginGuid) == false)
            {
                logger.LogWarning(
                    "HandleSoftphoneControl: Plugin id is not a valid GUID: {@Id}, ignored.",
                    softControl.Id
                );
                return;
            }

            bool isEnabled = softControl.Enabled;
            // Same enable or disable path as HandleSoftphonesRegistered, but for a single plugin.
            bool isStatusChanged = isEnabled
                ? pluginManager.EnablePlugin(pluginGuid)
                : pluginManager.DisablePlugin(pluginGuid);

            logger.LogInformation(
                "Setting plugin state: {PluginName}: enabled={@isEnabled}. Status changed: {@isChanged}.",
                PluginGuid.ToDisplayName(pluginGuid),
                isEnabled,
                isStatusChanged
            );
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleSoftphoneControl failed");
        }
    }

    private void HandleDeviceConnected(string deviceId)
    {
        try
        {
            // Failures are logged with the device id and not rethrown into the device connection
            // service.
            RequestCurrentDeviceSettings(deviceId);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "HandleDeviceConnected() exception occurred for device {DeviceId}.", deviceId);
        }
    }

    /// <summary>
    /// Called on registration for each connected device and on each connect or reconnect. Quick
    /// Disconnect Hold Resume is not requested here, so its value arrives only through the filtered
    /// updates.
    /// </summary>
    private void RequestCurrentDeviceSettings(string deviceId)
    {
        // Ask LCS for the device's current Keep Link Up and Headset Call Status settings.
        lcsClientService.SendGetDeviceSetting(deviceId, KeepLinkUpSettingParser.KeepLinkUpSettingName);
        lcsClientService.SendGetDeviceSetting(deviceId, "Headset Call Status");
    }

    private void HandleDeviceSetting(DeviceSetting deviceSetting)
    {
        try
        {
            // A null Setting or an unlisted name matches no case, and the message is ignored. Each
            // parser checks the name, device id and value again, and returns null to suppress the
            // event.
            switch (deviceSetting.Setting?.Name)
            {
                case "Headset Call Status":
                {
                    // A null result, such as a blank device id or an empty value, raises nothing.
                    HeadsetCallStatusChanged? statusSetting = HeadsetCallStatusParser.TryParse(deviceSetting);
                    if (statusSetting != null)
                    {
                        HeadsetCallStatusChanged?.Invoke(statusSetting);
                    }

                    break;
                }

                case QuickDisconnectActionParser.QuickDisconnectHoldResumeSettingName:
                {
                    // QuickDisconnectActionParser returns the raw value text as the action string,
                    // with no check against a set of known values.
                    QuickDisconnectAction? statusSetting = QuickDisconnectActionParser.TryParse(deviceSetting);
                    if (statusSetting != null)
                    {
                        QuickDisconnectHoldResume?.Invoke(statusSetting);
                    }

                    break;
                }

                case KeepLinkUpSettingParser.KeepLinkUpSettingName:
                {
                    // The value is passed on as text. It is not checked against AlwaysActiveValue
                    // or ActiveOnlyDuringCallValue.
                    KeepLinkUpSettingChanged? statusSetting = KeepLinkUpSettingParser.TryParse(deviceSetting);
                    if (statusSetting != null)
                    {
                        this.KeepLinkUpSettingChanged?.Invoke(statusSetting);
                    }

                    break;
                }
            }
        }
        catch (Exception exception)
        {
            // The catch also covers exceptions thrown by event subscribers, which are logged here
            // and not passed back to the client service.
            logger.LogError(exception, "HandleDeviceSetting() exception occurred");
        }
    }
}
