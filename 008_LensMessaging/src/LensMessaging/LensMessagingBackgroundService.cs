/*
 * Runs the Lens cloud link as a bus-driven service. Blocking bus handlers fill a device collection
 * and an id map, and a tracked background task registers (retrying every five seconds) and then
 * loops receiving cloud messages. A router hands each message, by its name, to a handler that
 * publishes on the bus or answers through the message sender. The device collection, the id map
 * and the one-time state flag are shared by bus handlers and the background task. SendDeviceInfo
 * sends under a lock and only once registration and the device list are both ready, so earlier
 * handlers just record state for it to flush later.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.Authentication;
using LensControlService.LensMessaging.DeviceData;
using LensControlService.LensMessaging.DeviceSettings;
using LensControlService.LensMessaging.LogFiles;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// The bridge between the bus and the Lens cloud. Once the system information is known and the system database holds
/// a tenant token, it registers the application (loginless, or as a room) and connects to its IoT hub, then announces
/// the registration on the bus (with, for a loginless application, the tenant's JSON Web Token for the clients, which a client can also ask for). It reports the application and its devices (state, then each change) and their
/// settings (read when registered and when a device is plugged in), and routes the cloud's messages: device policies and names to the bus, log requests to an upload.
/// </summary>
internal sealed class LensMessagingBackgroundService : EventHandlingBackgroundService
{
    private readonly ILensMessager lensMessager;
    private readonly ILensAuthLoginless lensAuthLoginless;
    private readonly LensMessageSender lensMessageSender;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly ILogFilesUploader logFilesUploader;
    private readonly ISystemDatabase systemDatabase;
    private readonly IClientContextProvider clientContextProvider;
    private readonly DeviceSettingsProcessor deviceSettingsProcessor;
    private readonly LensMessageRouter router;
    /// <summary>
    /// Holds the device records and a queue of pending changes; its Ready flag and
    /// NextDeviceInfoUpdate queue decide what SendDeviceInfo sends.
    /// </summary>
    private readonly LensDeviceDataCollection deviceData = new();
    /// <summary>
    /// Maps the Lens device id used by the cloud to the bus device id, ignoring case, and holds
    /// attached devices only. Cloud name and reboot requests are translated through it, and
    /// settings requests go to its values. It is concurrent because bus handlers write it while the
    /// receive loop reads it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> deviceIdsByLensDeviceId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays empty until system information arrives together with a tenant token, so settings
    /// handled before then are processed with an empty application id.
    /// </summary>
    private string applicationId = "";
    /// <summary>
    /// Set only after a tenant token is found, so a later SystemInformationCollected tries again
    /// when the first one came before the token was stored.
    /// </summary>
    private bool registrationStarted;
    /// <summary>
    /// Used with Interlocked as a flag: 0 when no re-registration runs, 1 while one is in flight.
    /// </summary>
    private int reRegistering;
    /// <summary>
    /// Once true, SendDeviceInfo sends only incremental device updates, never the full state again.
    /// </summary>
    private bool deviceInfoStateSent;

    public LensMessagingBackgroundService(
        ILogger<LensMessagingBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        ILensMessager lensMessager,
        ILensAuthLoginless lensAuthLoginless,
        LensMessageSender lensMessageSender,
        ILensDeviceClient lensDeviceClient,
        ILogFilesUploader logFilesUploader,
        ITelemetryConfigurationService telemetryConfigurationService,
        IKeyValueDatabase keyValueDatabase,
        IFileSystem fileSystem,
        ISystemDatabase systemDatabase,
        IClientContextProvider clientContextProvider)
        : base(logger, nameof(LensMessagingBackgroundService), eventBus, ShutdownTimeouts.LensMessagingBackgroundService)
    {
        this.lensMessager = lensMessager;
        this.lensAuthLoginless = lensAuthLoginless;
        this.lensMessageSender = lensMessageSender;
        this.lensDeviceClient = lensDeviceClient;
        this.logFilesUploader = logFilesUploader;
        this.systemDatabase = systemDatabase;
        this.clientContextProvider = clientContextProvider;
        // Built here rather than injected; it shares the message sender, databases and client
        // context with this service.
        this.deviceSettingsProcessor = new DeviceSettingsProcessor(loggerFactory.CreateLogger<DeviceSettingsProcessor>(), lensMessageSender,
            keyValueDatabase, fileSystem, telemetryConfigurationService, clientContextProvider, systemDatabase);
        this.router = new LensMessageRouter(loggerFactory.CreateLogger<LensMessageRouter>());
        // Each handler is chosen by the message name; two names share UniversalLensMessage and
        // differ only in their handler.
        this.router.RegisterHandler<LensDeviceC10PolicyMessage>("devicePolicy", this.HandleDevicePolicyAsync);
        this.router.RegisterHandler<UpdateDeviceNameMessage>("updateDeviceName", this.HandleUpdateDeviceNameAsync);
        this.router.RegisterHandler<UniversalLensMessage>("uploadDiagnostics", this.HandleUploadDiagnosticsAsync);
        this.router.RegisterHandler<UniversalLensMessage>("reboot", this.HandleRebootAsync);

        // Connection changes and failures are only logged; retries after a failed registration
        // come from RegisterAndReceiveAsync.
        this.lensMessager.IotConnectionStateChange += status => this.logger.LogInformation("Lens cloud IoT hub connection: {Status}", status);
        this.lensMessager.FailedToConnect += (message, code) => this.logger.LogWarning("Lens cloud connection failed ({Code}): {Message}", code, message);

        // The JWT request is non-blocking because it awaits a network call. A detached device is
        // reported with Attached forced to false, so UpdateDevice drops it from the id map and
        // reports it disconnected.
        this.subscription
            .RegisterBlocking<SystemInformationCollected>(this.HandleSystemInformationCollected)
            .RegisterBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated)
            .RegisterBlocking<DeviceAttached>(attached => this.UpdateDevice(attached.Properties, "ADDED"))
            .RegisterBlocking<DeviceUpdated>(updated => this.UpdateDevice(updated.Properties, "CHANGED"))
            .RegisterBlocking<DeviceDetached>(detached => this.UpdateDevice(detached.Properties with { Attached = false }, "REMOVED"))
            .RegisterBlocking<DeviceSettingsRead>(this.HandleDeviceSettingsRead)
            .RegisterNonBlocking<GetJWTForTenantTokenRequested>(request => this.PublishTenantTokenJwtAsync(request.TenantToken, this.gracefulShutdownToken))
            .RegisterBlocking<ApplicationSettingsUpdated>(settings => this.deviceSettingsProcessor.ProcessAppSettings(this.applicationId, settings))
            .RegisterBlocking<DeviceSoftwareSettingsUpdated>(settings => this.deviceSettingsProcessor.ProcessDeviceSoftwareSettings(this.applicationId, settings))
            .RegisterBlocking<LensAnalyticsReport>(this.lensMessageSender.SendLensAnalyticsMessage)
            .RegisterBlocking<DeviceFaceTrackingUpdated>(this.lensMessageSender.SendFaceTrackingInfoMessage);
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // The disconnect is added to the tracked tasks rather than awaited here.
        this.tasksTracker.Add(this.lensMessager.DisconnectIoTAsync(false));
    }

    private void HandleSystemInformationCollected(SystemInformationCollected collected)
    {
        // Registration runs at most once; later system information is ignored.
        if (this.registrationStarted)
        {
            return;
        }

        // Without a tenant token nothing registers, and this handler leaves registrationStarted
        // false so the next SystemInformationCollected checks again.
        string tenantToken = this.systemDatabase.GetRoomLoginlessToken();
        if (string.IsNullOrWhiteSpace(tenantToken))
        {
            this.logger.LogInformation("No tenant token in the system database: not registering with the Lens cloud");
            return;
        }

        this.registrationStarted = true;
        var systemInformation = collected.SystemInformation;
        this.applicationId = systemInformation.ApplicationId;
        // The proxy agent and application entries are added first; a room system also gets a host
        // PC entry keyed by its BIOS serial number.
        this.deviceData.AddProxyAgent(this.clientContextProvider.ProxyAgent, systemInformation.ApplicationId, this.clientContextProvider.ProductVersion);
        this.deviceData.AddApplication(new DeviceInfoStateEntityData
        {
            DeviceId = systemInformation.ApplicationId,
            DeviceType = "application",
            ProductName = this.clientContextProvider.AppName,
            DeviceName = systemInformation.SystemName,
            SoftwareVersion = this.clientContextProvider.ProductVersion,
        });
        if (this.clientContextProvider.IsRoom)
        {
            this.deviceData.SetAsRoomSystem();
            this.deviceData.AddHostPc(new DeviceInfoStateEntityData
            {
                DeviceId = systemInformation.BiosSerialNumber,
                DeviceType = "hostPc",
                ProductName = systemInformation.SystemModel,
                DeviceName = systemInformation.SystemName,
                Manufacturer = systemInformation.SystemManufacturer,
            });
        }

        // Registration runs as a tracked task so this blocking bus handler returns at once instead
        // of waiting on network calls.
        this.tasksTracker.Add(this.RegisterAndReceiveAsync(tenantToken, systemInformation, this.gracefulShutdownToken));
    }

    private async Task RegisterAndReceiveAsync(string tenantToken, SystemInformationData systemInformation, CancellationToken cancellationToken)
    {
        // RegisterAsync returns false on failure or cancellation. The ContinueWith swallows the
        // delay's cancellation so the token check, not an exception, ends the loop. For example,
        // three failed attempts put about fifteen seconds before the fourth.
        while (!await this.RegisterAsync(tenantToken, systemInformation, cancellationToken))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }

        // The application id published is the one the messager reports after registering, not the
        // id taken from system information.
        this.subscription.Publish(new ApplicationDeviceRegistered { ApplicationId = this.lensMessager.DeviceId, Component = this.clientContextProvider.AppName });
        this.subscription.Publish(new LensCloudRegistrationComplete());
        if (!this.clientContextProvider.IsRoom)
        {
            // Only a loginless application publishes the tenant's JWT unprompted; room systems get
            // one only on request.
            await this.PublishTenantTokenJwtAsync(tenantToken, cancellationToken);
        }

        // Flushes device state gathered while registering, if the device list is already known.
        this.SendDeviceInfo();
        // Devices attached before registration get their settings requested here; devices attached
        // later are handled in UpdateDevice.
        foreach (string deviceId in this.deviceIdsByLensDeviceId.Values)
        {
            this.subscription.Publish(new DeviceSettingsRequested { DeviceId = deviceId });
        }

        // The cloud no longer knows the application's key: register again; the queued messages wait for the new link.
        this.lensMessageSender.ReRegisterNeeded += () =>
        {
            // Only the first caller to swap in 1 starts a re-registration. The continuation resets
            // the flag whether registration succeeded or failed, so the next signal can try again.
            if (Interlocked.Exchange(ref this.reRegistering, 1) == 0)
            {
                this.tasksTracker.Add(this.RegisterAsync(tenantToken, systemInformation, cancellationToken)
                    .ContinueWith(_ => this.reRegistering = 0, TaskScheduler.Default));
            }
        };
        // This task stays in the receive loop until the graceful shutdown token is cancelled.
        await this.ReceiveMessagesAsync(cancellationToken);
    }

    /// <summary>Registers the application with the Lens cloud and connects it to its IoT hub; false when that failed.</summary>
    private async Task<bool> RegisterAsync(string tenantToken, SystemInformationData systemInformation, CancellationToken cancellationToken)
    {
        try
        {
            // The hub name returned by either registration is only logged; connecting to the IoT
            // hub follows.
            string hub = this.clientContextProvider.IsRoom
                ? await this.lensMessager.RegisterRoomLoginlessWithLensAsync(tenantToken, systemInformation.SystemName,
                    this.clientContextProvider.Context.ToString(), systemInformation, cancellationToken)
                : await this.lensMessager.RegisterLoginlessWithLensAsync(tenantToken, systemInformation, cancellationToken);
            this.logger.LogInformation("Registered with the Lens cloud as {DeviceId}, IoT hub {Hub}", this.lensMessager.DeviceId, hub);
            await this.lensMessager.ConnectIoTAsync(cancellationToken);
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            this.logger.LogError(exception, "Registering with the Lens cloud failed");
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task PublishTenantTokenJwtAsync(string tenantToken, CancellationToken cancellationToken)
    {
        try
        {
            // A null JWT becomes an empty string, so the response always carries a string.
            string jwt = await this.lensAuthLoginless.GetJWTForTenantTokenAsync(tenantToken, cancellationToken) ?? "";
            this.subscription.Publish(new GetJWTForTenantTokenResponse { TenantToken = tenantToken, JWT = jwt });
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            this.logger.LogWarning(exception, "Getting the tenant's JSON Web Token failed");
            this.subscription.Publish(new GetJWTForTenantTokenResponse { TenantToken = tenantToken, ErrorMessage = exception.Message });
        }
    }

    private async Task ReceiveMessagesAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A null result just starts the next receive.
                var message = await this.lensDeviceClient.ReceiveMessageAsync(cancellationToken);
                if (message is null)
                {
                    continue;
                }

                // Only an unreadable message is caught here and still completed. Any other handler
                // exception skips CompleteAsync and reaches the outer catch.
                try
                {
                    // Handlers are awaited, so a long handler such as the log upload holds back
                    // the next cloud message.
                    await this.router.Route(message, cancellationToken);
                }
                catch (JsonException exception)
                {
                    this.logger.LogWarning(exception, "A Lens cloud message that cannot be read is dropped");
                }

                await this.lensDeviceClient.CompleteAsync(message, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                this.logger.LogWarning(exception, "Receiving Lens cloud messages failed");
                // The delay's cancellation is swallowed so the loop condition ends the loop on
                // shutdown.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            }
        }
    }

    private void HandleDevicesEnumerated(DevicesEnumerated enumerated)
    {
        // Only attached devices enter the id map, while the device collection receives the whole
        // enumeration.
        foreach (var device in enumerated.DevicesProperties.Where(device => device.Attached))
        {
            this.deviceIdsByLensDeviceId[device.LensDeviceId] = device.DeviceId;
        }

        this.deviceData.AddEnumeratedDevices(enumerated);
        this.SendDeviceInfo();
    }

    private void UpdateDevice(Utilities.DeviceData device, string updateType)
    {
        // Keeps the id map limited to attached devices, so cloud requests for a detached device
        // are ignored.
        if (device.Attached)
        {
            this.deviceIdsByLensDeviceId[device.LensDeviceId] = device.DeviceId;
        }
        else
        {
            this.deviceIdsByLensDeviceId.TryRemove(device.LensDeviceId, out _);
        }

        // Connected mirrors Attached, and updateType is ADDED, CHANGED or REMOVED as set by the
        // bus registrations.
        this.deviceData.UpdateDevice(new DeviceInfoStateEntityData(device) { Connected = device.Attached }, updateType);
        this.SendDeviceInfo();
        // Before registration no request is sent here, because RegisterAndReceiveAsync requests
        // settings for every mapped device once registered.
        if (updateType == "ADDED" && this.lensMessager.IsLensRegistered)
        {
            this.subscription.Publish(new DeviceSettingsRequested { DeviceId = device.DeviceId });
        }
    }

    private void HandleDeviceSettingsRead(DeviceSettingsRead settingsRead)
    {
        var device = this.deviceData.GetDevice(settingsRead.LensDeviceId);
        // Settings for a device the collection does not know, or read before registration, are
        // dropped.
        if (device is null || !this.lensMessager.IsLensRegistered)
        {
            return;
        }

        // The settings update is queued on the device collection first; SendDeviceInfo below then
        // sends it with any other pending change.
        this.deviceData.SendDeviceInfoUpdateMessageWithUpdatedSettings(settingsRead, settingsRead.LensDeviceId);
        this.deviceSettingsProcessor.ProcessDeviceSettings(settingsRead, device, includeNullValues: false);
        this.SendDeviceInfo();
    }

    /// <summary>
    /// Once registered and the device list is known: sends the whole device state the first time, then each pending
    /// device change.
    /// </summary>
    private void SendDeviceInfo()
    {
        // The lock keeps the registration task and bus handlers from sending at once, so the full
        // state goes out once and precedes every update.
        lock (this.deviceData)
        {
            if (!this.lensMessager.IsLensRegistered || !this.deviceData.Ready.IsSet)
            {
                return;
            }

            if (!this.deviceInfoStateSent)
            {
                this.lensMessageSender.SendDeviceInfoStateMessage(new DeviceInfoStateData { Entities = this.deviceData.DeviceInfoStateData });
                this.deviceInfoStateSent = true;
            }

            // Drains the pending updates until the collection returns null.
            while (this.deviceData.NextDeviceInfoUpdate is { } update)
            {
                this.lensMessageSender.SendDeviceInfoUpdateMessage(update);
            }
        }
    }

    private Task HandleDevicePolicyAsync(LensDeviceC10PolicyMessage message, CancellationToken cancellationToken)
    {
        this.logger.LogInformation("Device policy {FrameId} from the Lens cloud", message.FrameId);
        // The policy payload is passed on as raw JSON text, unparsed; telemetry settings are taken
        // from the same event before the response goes back.
        var policy = new DevicePolicyUpdateReceived { Policy = message.Payload.GetRawText() };
        this.subscription.Publish(policy);
        this.deviceSettingsProcessor.ProcessTelemetrySettings(policy);
        this.lensMessageSender.SendC10MessageResponse(message);
        return Task.CompletedTask;
    }

    private Task HandleUpdateDeviceNameAsync(UpdateDeviceNameMessage message, CancellationToken cancellationToken)
    {
        // A name for a Lens device id that is not in the map is ignored without a reply.
        if (this.deviceIdsByLensDeviceId.TryGetValue(message.Payload.DeviceId, out string? deviceId))
        {
            this.logger.LogInformation("The Lens cloud names {DeviceId} {DeviceName}", deviceId, message.Payload.DeviceName);
            this.subscription.Publish(new DeviceNameUpdateRequested { DeviceId = deviceId, NewName = message.Payload.DeviceName });
        }

        return Task.CompletedTask;
    }

    private async Task HandleUploadDiagnosticsAsync(UniversalLensMessage message, CancellationToken cancellationToken)
    {
        this.logger.LogInformation("The Lens cloud asks for the logs ({FrameId})", message.Payload.FrameId);
        // Awaited inside the receive loop, so no other cloud message is handled until the upload
        // ends.
        var result = await this.logFilesUploader.UploadRoomLogsAsync(cancellationToken);
        this.logger.LogInformation("Log archive upload ended with {StatusCode}", result.StatusCode);
        // A missing frame id is sent back as an empty string.
        this.lensMessageSender.SendUploadArchiveMessage(result, message.Payload.FrameId ?? "");
    }

    private Task HandleRebootAsync(UniversalLensMessage message, CancellationToken cancellationToken)
    {
        // A missing device id is looked up as an empty string; an unmapped id is ignored without a
        // reply.
        if (this.deviceIdsByLensDeviceId.TryGetValue(message.Payload.DeviceId ?? "", out string? deviceId))
        {
            this.logger.LogInformation("The Lens cloud asks to reboot {DeviceId}", deviceId);
            this.subscription.Publish(new DeviceRebootRequested { DeviceId = deviceId });
        }

        return Task.CompletedTask;
    }
}
