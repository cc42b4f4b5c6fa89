using System.Diagnostics;
using CallControl.ActiveDevices;
using CallControl.Events;
using CallControl.Utilities;
using LensControlService.Interfaces;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;

namespace CallControl.Services.LcsConnection;

/// <summary>
/// Provides communication with the Lens Control Service.
/// </summary>
public class LcsClientService : ILcsClientService, IDisposable
{
    private readonly ILogger<LcsClientService> logger;
    private readonly IMessageClient<JsonMessage> messageClient;
    private readonly string appName;
    /// <summary>
    /// Guards both pendingCallEvents and pendingInCallState. Enqueue, store, both retry paths and
    /// Stop all take it.
    /// </summary>
    private readonly object pendingMessagesLock = new();
    private readonly Queue<CallEvent> pendingCallEvents = new();

    /// <summary>
    /// Caps the retry queue. When it is full the oldest event is dropped, so at most the 50 newest
    /// failed call events survive.
    /// </summary>
    private const int MaxPendingCallEvents = 50;
    /// <summary>
    /// Holds only the most recent in-call state that failed to send. A newer failure overwrites the
    /// older one instead of queueing it.
    /// </summary>
    private InCall? pendingInCallState;

    /// <summary>
    /// Kept as an int so Interlocked.Exchange can flip it exactly once: 0 while live, 1 once
    /// Dispose has started.
    /// </summary>
    private int disposed;
    private string serviceName = string.Empty;
    private string serviceVersion = string.Empty;
    private string appSessionId = string.Empty;
    /// <summary>
    /// Set to true right after RegisterClient is sent, so true does not mean ClientRegistered has
    /// arrived yet.
    /// </summary>
    private bool isConnected;

    /// <summary>
    /// Gets the name of the application registered with the Lens Control Service.
    /// </summary>
    public string AppName => appName;

    /// <summary>
    /// Gets the name of the Lens Control Service.
    /// </summary>
    public string ServiceName => serviceName;

    /// <summary>
    /// Gets the version of the Lens Control Service.
    /// </summary>
    public string ServiceVersion => serviceVersion;

    /// <summary>
    /// Gets the application session ID.
    /// </summary>
    public string AppSessionId => appSessionId;

    /// <summary>
    /// Gets whether the client is currently connected to the Lens Control Service.
    /// </summary>
    public bool IsConnected => isConnected;

    /// <summary>
    /// Event raised when the service client successfully connects to the Lens Control Service.
    /// </summary>
    public event Action? Connected;

    /// <summary>
    /// Event raised when the service client is disconnected from the Lens Control Service.
    /// </summary>
    public event Action? Disconnected;

    /// <summary>
    /// Event raised when the client has been successfully registered with the Lens Control Service.
    /// </summary>
    public event Action? ClientRegistered;

    /// <summary>
    /// Event raised when a device list is received from the Lens Control Service.
    /// </summary>
    public event Action<DeviceList>? DeviceListReceived;

    /// <summary>
    /// Event raised when a device is updated in the Lens Control Service.
    /// </summary>
    public event Action<DeviceUpdated>? DeviceUpdatedReceived;

    /// <summary>
    /// Event raised when a device is attached to the Lens Control Service.
    /// </summary>
    public event Action<DeviceAttached>? DeviceAttachedReceived;

    /// <summary>
    /// Event raised when a device is detached from the Lens Control Service.
    /// </summary>
    public event Action<DeviceDetached>? DeviceDetachedReceived;

    /// <summary>
    /// Event raised when softphones are registered with the Lens Control Service.
    /// </summary>
    public event Action<SoftphonesRegistered>? SoftphonesRegisteredReceived;

    /// <summary>
    /// Event raised when a softphone control message is received from the Lens Control Service.
    /// </summary>
    public event Action<SoftphoneControl>? SoftphoneControlReceived;

    /// <summary>
    /// Event raised when a device setting message is received from the Lens Control Service.
    /// </summary>
    public event Action<DeviceSetting>? DeviceSettingReceived;

    /// <summary>
    /// Initializes a new instance of the <see cref="LcsClientService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="messageClient">The message client for LCS communication.</param>
    /// <param name="appName">The application name to register with LCS.</param>
    public LcsClientService(ILogger<LcsClientService> logger, IMessageClient<JsonMessage> messageClient, string appName)
    {
        this.logger = logger;
        this.messageClient = messageClient;
        this.appName = appName;
    }

    /// <summary>
    /// Starts the service client and begins communication with the Lens Control Service.
    /// </summary>
    public void Start()
    {
        logger.LogInformation("Starting LCS client service");

        try
        {
            messageClient.ReconnectAutomatically = true;
            // Handlers are attached before messageClient.Start so that the first connection and
            // its first messages are not missed.
            messageClient.Connected += HandleServiceConnected;
            messageClient.Disconnected += HandleServiceDisconnected;
            messageClient.RegisterMessageHandler<ClientRegistered>(HandleClientRegistered);
            messageClient.RegisterMessageHandler<DeviceList>(HandleDeviceList);
            messageClient.RegisterMessageHandler<DeviceUpdated>(HandleDeviceUpdated);
            messageClient.RegisterMessageHandler<DeviceAttached>(HandleDeviceAttached);
            messageClient.RegisterMessageHandler<DeviceDetached>(HandleDeviceDetached);
            messageClient.RegisterMessageHandler<SoftphonesRegistered>(HandleSoftphonesRegistered);
            messageClient.RegisterMessageHandler<SoftphoneControl>(HandleSoftphoneControl);
            messageClient.RegisterMessageHandler<DeviceSetting>(HandleDeviceSetting);
            // Start comes last, after every handler is in place.
            messageClient.Start();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error starting LCS client service");
            // Rethrown so that a startup failure reaches the caller, unlike the Send methods,
            // which only log.
            throw;
        }
    }

    /// <summary>
    /// Stops the service client and ends communication with the Lens Control Service.
    /// </summary>
    public void Stop()
    {
        logger.LogInformation("Stopping LCS client service");

        try
        {
            messageClient.Stop();
            messageClient.Connected -= HandleServiceConnected;
            messageClient.Disconnected -= HandleServiceDisconnected;
            // Clear pending message queues
            lock (pendingMessagesLock)
            {
                // Queued messages are discarded on stop. They are not carried over to a later
                // Start.
                pendingCallEvents.Clear();
                pendingInCallState = null;
            }
            isConnected = false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error stopping LCS client service");
        }
    }

    /// <summary>
    /// Sends a call event to the Lens Control Service.
    /// </summary>
    /// <param name="callEvent">The call event.</param>
    public void SendCallEvent(CallEvent callEvent)
    {
        logger.LogDebug("Sending call event to LCS: {CallEventName}", callEvent.CallEventInfo?.Name);

        try
        {
            // Only an IOException is treated as retryable and queued. Any other exception is
            // logged and the event is lost.
            messageClient.Send(callEvent);
        }
        catch (IOException ex)
        {
            logger.LogWarning(ex, "Failed to send call event, queuing for retry");
            EnqueuePendingCallEvent(callEvent);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send call event");
        }
    }

    /// <summary>
    /// Sends a device mute state notification to the Lens Control Service.
    /// </summary>
    /// <param name="deviceId">The device identifier.</param>
    /// <param name="isMuted">The mute state.</param>
    public void SendDeviceMuteState(string deviceId, bool isMuted)
    {
        logger.LogInformation("Sending device mute state to LCS: DeviceId={DeviceId}, IsMuted={IsMuted}", deviceId, isMuted);

        DeviceMuteStateNotification deviceMuteState = new()
        {
            DeviceId = deviceId,
            Notification = new DeviceMuteStateNotificationPayload()
            {
                Setting = new()
                {
                    Name = "Microphone Mute State",
                    ValueBool = isMuted
                },
                Type = "setting change"
            }
        };

        try
        {
            // Mute state is never queued. A failed send is only logged.
            messageClient.Send(deviceMuteState);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send device mute state");
        }
    }

    /// <summary>
    /// Sends an in-call state to the Lens Control Service.
    /// </summary>
    /// <param name="isInCall">Whether the client is in a call.</param>
    public void SendInCallState(bool isInCall)
    {
        logger.LogDebug("Sending in-call state to LCS: {IsInCall}", isInCall);

        InCall inCall = new() { IsInCall = isInCall };

        try
        {
            // On an IOException this state replaces any earlier pending one, so only the latest
            // in-call value is retried.
            messageClient.Send(inCall);
        }
        catch (IOException ex)
        {
            logger.LogWarning(ex, "Failed to send in-call state {IsInCall}, queuing for retry", isInCall);
            StorePendingInCallState(inCall);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send in-call state");
        }
    }

    /// <summary>
    /// Requests the device list from the Lens Control Service.
    /// </summary>
    public void SendGetDeviceList()
    {
        try
        {
            logger.LogDebug("Requesting device list from LCS");

            GetDeviceList request = new();

            messageClient.Send(request);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send get device list request");
        }
    }

    /// <summary>
    /// Registers softphones with the Lens Control Service.
    /// </summary>
    /// <param name="softphones">The softphones to register.</param>
    public void SendRegisterSoftphones(RegisterSoftphones softphones)
    {
        logger.LogDebug("Registering {Count} softphones with LCS", softphones.Softphones.Count);

        try
        {
            messageClient.Send(softphones);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send register softphones");
        }
    }

    /// <summary>
    /// Sends a softphone status notification to the Lens Control Service.
    /// </summary>
    /// <param name="status">The softphone status.</param>
    public void SendSoftphoneStatus(SoftphoneStatus status)
    {
        logger.LogDebug("Sending softphone status to LCS: {Id}, Enabled: {Enabled}", status.Id, status.Enabled);

        try
        {
            messageClient.Send(status);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send softphone status");
        }
    }

    /// <summary>
    /// Sends a device setting update filter to modify which settings will receive update events.
    /// </summary>
    /// <param name="filter">The filter to apply.</param>
    public void SendModifyDeviceSettingUpdateFilter(ModifyDeviceSettingUpdateFilter filter)
    {
        try
        {
            messageClient.Send(filter);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send device setting update filter");
        }
    }

    /// <summary>
    /// Requests a single device setting from the Lens Control Service.
    /// </summary>
    /// <param name="deviceId">The device identifier.</param>
    /// <param name="settingName">The setting name to retrieve.</param>
    public void SendGetDeviceSetting(string deviceId, string settingName)
    {
        try
        {
            logger.LogDebug("Requesting device setting from LCS: DeviceId={DeviceId}, Setting={SettingName}", deviceId, settingName);

            GetDeviceSetting request = new()
            {
                DeviceId = deviceId,
                Name = settingName
            };

            messageClient.Send(request);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send get device setting request");
        }
    }

    /// <summary>
    /// Handles the client connected event from the message client.
    /// </summary>
    private void HandleServiceConnected()
    {
        try
        {
            logger.LogInformation("Connected to Lens Control Service, registering client");

            Process app = Process.GetCurrentProcess();
            // The registered name joins app name, session ID and process ID. For example, app
            // "App", session 1 and process 4242 give "App_1_4242", so separate processes or
            // sessions register under distinct names.
            appSessionId = app.SessionId.ToString();
            string appId = app.Id.ToString();

            RegisterClient registerClient = new()
            {
                Name = $"{appName}_{appSessionId}_{appId}"
            };

            // The subscriptions mirror the message types that Start registers handlers for.
            registerClient.SubscribeTo<ClientRegistered>();
            registerClient.SubscribeTo<DeviceList>();
            registerClient.SubscribeTo<DeviceUpdated>();
            registerClient.SubscribeTo<DeviceList>();
            registerClient.SubscribeTo<DeviceUpdated>();
            registerClient.SubscribeTo<DeviceAttached>();
            registerClient.SubscribeTo<DeviceDetached>();
            registerClient.SubscribeTo<SoftphonesRegistered>();
            registerClient.SubscribeTo<SoftphoneControl>();
            registerClient.SubscribeTo<DeviceSetting>();

            messageClient.Send(registerClient);

            // Connected fires before the service confirms registration. Pending messages are
            // retried only later, in HandleClientRegistered.
            isConnected = true;
            Connected?.Invoke();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleServiceConnected() exception occurred");
        }
    }

    /// <summary>
    /// Handles the client disconnected event from the message client.
    /// </summary>
    private void HandleServiceDisconnected()
    {
        try
        {
            // Reset connection state
            logger.LogWarning("Lens Control Service disconnected. Service: {ServiceName}, Version: {ServiceVersion}", serviceName, serviceVersion);
            // Name and version are cleared so they describe only the current registration. The
            // pending queues are kept so they can be retried after reconnection.
            serviceName = string.Empty;
            serviceVersion = string.Empty;

            isConnected = false;
            Disconnected?.Invoke();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleServiceDisconnected() exception occurred");
        }
    }

    /// <summary>
    /// Handles the client registered response from the service.
    /// </summary>
    /// <param name="clientRegistered">The client registration response.</param>
    private void HandleClientRegistered(ClientRegistered clientRegistered)
    {
        try
        {
            // Registration is the point where the connection is ready: the service identity is
            // recorded, then pending call events and then the in-call state are retried.
            serviceName = clientRegistered.ServiceProductName;
            serviceVersion = clientRegistered.ServiceVersion;
            logger.LogInformation("Client registered with Lens Control Service. Service: {ServiceName}, Version: {ServiceVersion}", serviceName, serviceVersion);

            // Retry pending messages after successful registration
            RetryPendingMessages();

            // Retrying before raising ClientRegistered means queued messages go out ahead of
            // anything subscribers send in response.
            ClientRegistered?.Invoke();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleClientRegistered() exception occurred");
        }
    }

    /// <summary>
    /// Handles device list messages from the Lens Control Service.
    /// </summary>
    /// <param name="deviceList">The device list.</param>
    private void HandleDeviceList(DeviceList deviceList)
    {
        try
        {
            logger.LogInformation("Received device list with {Count} devices", deviceList.Devices?.Count ?? 0);
            // Subscriber exceptions are caught and logged here, so they never propagate back into
            // the message client. The same applies to every handler below.
            DeviceListReceived?.Invoke(deviceList);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleDeviceList() exception occurred");
        }
    }

    /// <summary>
    /// Handles device updated messages from the Lens Control Service.
    /// </summary>
    /// <param name="deviceUpdated">The device update message.</param>
    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        try
        {
            logger.LogInformation("Received device updated: {DeviceId}", deviceUpdated.Device?.DeviceId);
            DeviceUpdatedReceived?.Invoke(deviceUpdated);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleDeviceUpdated() exception occurred");
        }
    }

    /// <summary>
    /// Handles device attached messages from the Lens Control Service.
    /// </summary>
    /// <param name="deviceAttached">The device attached message.</param>
    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        try
        {
            logger.LogInformation("Received device attached: {DeviceId}", deviceAttached.Device?.DeviceId);
            DeviceAttachedReceived?.Invoke(deviceAttached);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleDeviceAttached() exception occurred");
        }
    }

    /// <summary>
    /// Handles device detached messages from the Lens Control Service.
    /// </summary>
    /// <param name="deviceDetached">The device detached message.</param>
    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        try
        {
            logger.LogInformation("Received device detached: {DeviceId}", deviceDetached.DeviceId);
            DeviceDetachedReceived?.Invoke(deviceDetached);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleDeviceDetached() exception occurred");
        }
    }

    /// <summary>
    /// Handles softphones registered messages from the Lens Control Service.
    /// </summary>
    /// <param name="softphonesRegistered">The softphones registered message.</param>
    private void HandleSoftphonesRegistered(SoftphonesRegistered softphonesRegistered)
    {
        try
        {
            logger.LogInformation("Received softphones registered with {Count} entries", softphonesRegistered.Softphones?.Count ?? 0);
            SoftphonesRegisteredReceived?.Invoke(softphonesRegistered);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleSoftphonesRegistered() exception occurred");
        }
    }

    /// <summary>
    /// Handles softphone control messages from the Lens Control Service.
    /// </summary>
    /// <param name="softphoneControl">The softphone control message.</param>
    private void HandleSoftphoneControl(SoftphoneControl softphoneControl)
    {
        try
        {
            logger.LogInformation("Received softphone control: {Id}, Enabled: {Enabled}", softphoneControl.Id, softphoneControl.Enabled);
            SoftphoneControlReceived?.Invoke(softphoneControl);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleSoftphoneControl() exception occurred");
        }
    }

    /// <summary>
    /// Handles device setting messages from the Lens Control Service.
    /// </summary>
    /// <param name="deviceSetting">The device setting message.</param>
    private void HandleDeviceSetting(DeviceSetting deviceSetting)
    {
        try
        {
            DeviceSettingReceived?.Invoke(deviceSetting);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleDeviceSetting() exception occurred");
        }
    }

    /// <summary>
    /// Enqueues a call event for retry when connection is restored.
    /// </summary>
    /// <param name="callEvent">The call event to enqueue.</param>
    private void EnqueuePendingCallEvent(CallEvent callEvent)
    {
        lock (pendingMessagesLock)
        {
            // Drops the oldest event before adding the new one, keeping the count at most
            // MaxPendingCallEvents.
            if (pendingCallEvents.Count >= MaxPendingCallEvents)
            {
                logger.LogWarning("Pending call event queue is full ({Count}), dropping oldest message", pendingCallEvents.Count);
                pendingCallEvents.Dequeue();
            }
            pendingCallEvents.Enqueue(callEvent);
        }
    }

    /// <summary>
    /// Stores the pending in-call state for retry when connection is restored.
    /// </summary>
    /// <param name="inCall">The in-call state to store.</param>
    private void StorePendingInCallState(InCall inCall)
    {
        lock (pendingMessagesLock)
        {
            pendingInCallState = inCall;
        }
    }

    /// <summary>
    /// Retries all pending messages after connection is restored.
    /// </summary>
    private void RetryPendingMessages()
    {
        // Retry pending call events
        RetryPendingCallEvents();

        // Retry pending in-call state
        RetryPendingInCallState();
    }

    /// <summary>
    /// Retries pending call events after connection is restored.
    /// </summary>
    private void RetryPendingCallEvents()
    {
        lock (pendingMessagesLock)
        {
            if (pendingCallEvents.Count == 0)
            {
                return;
            }

            logger.LogInformation("Retrying {Count} pending call events after reconnection", pendingCallEvents.Count);

            while (pendingCallEvents.Count > 0)
            {
                // The event is peeked and only dequeued after a successful send, so a failed event
                // stays at the head and order is kept.
                CallEvent callEvent = pendingCallEvents.Peek();

                try
                {
                    messageClient.Send(callEvent);
                    pendingCallEvents.Dequeue();
                }
                catch (Exception ex)
                {
                    // The lock is held across each Send, so Stop and new enqueues wait until this
                    // retry finishes. Anything left stays queued for the next ClientRegistered.
                    logger.LogWarning(ex, "Failed to retry pending call event, keeping it in the queue");
                    // Stop retrying if we hit a failure - connection might be unstable
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Retries pending in-call state after connection is restored.
    /// </summary>
    private void RetryPendingInCallState()
    {
        lock (pendingMessagesLock)
        {
            if (pendingInCallState is null)
            {
                return;
            }

            logger.LogInformation("Retrying pending in-call state after reconnection");

            try
            {
                messageClient.Send(pendingInCallState);
                // Cleared only after a successful send. On failure the state stays pending for the
                // next registration.
                pendingInCallState = null;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to retry pending in-call state, keeping it pending");
            }
        }
    }

    /// <summary>
    /// Disposes resources used by the client service.
    /// </summary>
    public void Dispose()
    {
        // The atomic exchange makes the body run once, even for repeated or concurrent Dispose
        // calls.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        try
        {
            Stop();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error disposing LcsClientService");
        }
        finally
        {
            GC.SuppressFinalize(this);
        }
    }
}
