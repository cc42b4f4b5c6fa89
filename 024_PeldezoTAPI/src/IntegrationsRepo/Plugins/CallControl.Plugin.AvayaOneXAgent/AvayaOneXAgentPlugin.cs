using CallControl.Softphones;
using CallControl.Utilities.Pipe.Client;
using CallControl.Utilities.Pipe.Message;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;

namespace CallControl.Plugin.AvayaOneXAgent;

/// <summary>
/// Low-level named pipe configuration for the AvayaOneXAgent plugin.
/// </summary>
/// <remarks>
/// Internal — pipe selection and naming are implementation details of this plugin.
/// Override only via the proxy process configuration if these change in the future.
/// </remarks>
file static class AvayaOneXAgentPipeConfig
{
    /// <summary>The name of the pipe client used to connect to the AvayaOneXAgent proxy.</summary>
    public const string ProxyClientName = "AvayaOneXAgentProxyPipeClient";

    /// <summary>The name of the proxy named pipe.</summary>
    public const string ProxyPipeName = "lens_cc_app_avaya_one_x_agent_pipe";

    /// <summary>Hostname used to connect to a locally-running pipe server. Always <c>"."</c>.</summary>
    public const string LocalServerName = ".";

    /// <summary>Pipe direction used by this plugin's client pipes.</summary>
    public static readonly PipeDirection PipeDirection = PipeDirection.InOut;

    /// <summary>Pipe options used by this plugin's client pipes.</summary>
    public static readonly PipeOptions PipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;

    /// <summary>Delay in milliseconds the pipe client waits before attempting to reconnect after a disconnection.</summary>
    public const int ReconnectionDelayMilliseconds = 1000;
}

/// <summary>
/// Represents a softphone plugin that integrates with Avaya OneX Agent for call control operations.
/// </summary>
/// <remarks>The AvayaOneXAgentPlugin class provides methods to manage call actions such as answering, ending,
/// holding, and muting calls, as well as handling device state changes and call events. It communicates with the Avaya
/// OneX Agent via a proxy process and inter-process communication mechanisms. All call and device state must be
/// managed through the methods provided by this class to ensure proper synchronization with the underlying telephony
/// gateway. This plugin supports both outbound and inbound call scenarios, and is compatible with the ISoftphonePlugin
/// interface.</remarks>
public class AvayaOneXAgentPlugin : BaseSoftphonePlugin
{
    private readonly ILogger<AvayaOneXAgentPlugin> logger;
    private readonly IPipeClient<AvayaOneXAgentMessage> proxyPipeClient;
    private readonly IProxyProcessManager proxyProcessManager;
    private readonly object activeDeviceLock = new();
    /// <summary>
    /// Null means the mute state is unknown, so the next mute request is always sent. It is reset
    /// to null on every device change.
    /// </summary>
    private bool? activeMuteState;
    private readonly IPluginCallTracker<uint> callTracker;
    /// <summary>
    /// This is an int so Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// While this is false, proxy events are not dispatched. Each one is answered with
    /// DeviceDisconnected instead.
    /// </summary>
    private bool hasActiveDevice;

    /// <summary>
    /// Initializes a new instance of the AvayaOneXAgentPlugin class with the specified logger factory, plugin GUID,
    /// plugin ID, and plugin name.
    /// </summary>
    /// <remarks>Use this constructor to create and configure a plugin instance for integration with the Avaya OneX
    /// Agent. All parameters are required to ensure proper logging and plugin identification.</remarks>
    /// <param name="loggerFactory">The logger factory used to create logger instances for plugin operations. Cannot be null.</param>
    /// <param name="pluginGuid">The globally unique identifier for the plugin. Cannot be empty.</param>
    /// <param name="pluginId">The identifier for the plugin instance within the application. Cannot be empty.</param>
    /// <param name="pluginName">The display name of the plugin. Cannot be null or empty.</param>
    /// <param name="logsDirectory">The directory where the proxy process should store its diagnostic logs.</param>
    public AvayaOneXAgentPlugin(
        ILoggerFactory loggerFactory,
        Guid pluginGuid,
        PluginId pluginId,
        string pluginName,
        string logsDirectory)
    : this(
        loggerFactory,
        pluginGuid,
        pluginId,
        pluginName,
        new ProxyProcessManager(loggerFactory, logsDirectory))
    {
    }

    /// <summary>
    /// This takes any IProxyProcessManager so the process lifecycle can be substituted. The plugin
    /// disposes it in Dispose.
    /// </summary>
    internal AvayaOneXAgentPlugin(
        ILoggerFactory loggerFactory,
        Guid pluginGuid,
        PluginId pluginId,
        string pluginName,
        IProxyProcessManager proxyProcessManager)
    : base(pluginGuid, pluginId, pluginName)
    {
        logger = loggerFactory.CreateLogger<AvayaOneXAgentPlugin>();
        // The tracker maps the proxy's uint call ids to the Guids the host uses.
        callTracker = new PluginCallTracker<uint>(loggerFactory.CreateLogger<PluginCallTracker<uint>>());
        this.proxyProcessManager = proxyProcessManager;
        // The client is created here, but it is not subscribed or started until Initialize.
        proxyPipeClient = CreateProxyPipeClient(loggerFactory);
    }

    /// <summary>
    /// Creates and configures a pipe client for communication with the AvayaOneXAgent proxy process.
    /// </summary>
    /// <remarks>The returned pipe client is configured for inter-process communication using named pipes, with
    /// binary message serialization and automatic reconnection enabled. The client connects to the proxy process
    /// running on the local machine. This method is intended for internal use within the AvayaOneXAgentPlugin class to
    /// establish a communication channel with the proxy.</remarks>
    /// <param name="loggerFactory">The factory used to create logger instances for diagnostic and operational logging.</param>
    /// <returns>An IPipeClient instance configured to send and receive AvayaOneXAgentMessage objects using a named pipe with binary
    /// serialization.</returns>
    private static IPipeClient<AvayaOneXAgentMessage> CreateProxyPipeClient(ILoggerFactory loggerFactory)
    {
        var pipeLogger = loggerFactory.CreateLogger<PipeClient<AvayaOneXAgentMessage>>();
        var pipeConfig = new PipeClientConfig
        {
            ClientName = AvayaOneXAgentPipeConfig.ProxyClientName,
            PipeName = AvayaOneXAgentPipeConfig.ProxyPipeName,
            ServerName = AvayaOneXAgentPipeConfig.LocalServerName,
            Direction = AvayaOneXAgentPipeConfig.PipeDirection,
            Options = AvayaOneXAgentPipeConfig.PipeOptions,
            ReconnectionDelayMilliseconds = AvayaOneXAgentPipeConfig.ReconnectionDelayMilliseconds
        };

        // The proxy must use the same binary format for AvayaOneXAgentMessage.
        var pipeCodec = new MessageBinaryCodec<AvayaOneXAgentMessage>(
            MessageBinarySerializer<AvayaOneXAgentMessage>.Serialize,
            MessageBinarySerializer<AvayaOneXAgentMessage>.Deserialize);
        return new PipeClient<AvayaOneXAgentMessage>(pipeConfig, pipeCodec, pipeLogger);
    }

    private void OnProxyPipeConnected(bool isConnected)
    {
        logger.LogInformation("AvayaOneXAgent proxy pipe connection changed: {IsConnected}", isConnected);

        if (!isConnected)
        {
            // When the connection drops, every call is reported ended and tracking is cleared. The
            // device flag also goes false, so later events are dropped until a device is set
            // again.
            OnAllCallsEnded();
            ResetActiveDeviceInternal();
        }
        else
        {
            // On connect the host is asked to choose an active device. Events stay ignored until
            // SetActiveDevice runs.
            OnActiveDeviceRequested();
        }

        // Both status arguments follow the connection state.
        OnStatusChanged(isConnected, isConnected);
    }

    /// <inheritdoc />
    public override string PluginVersion => "1.0.0";

    /// <inheritdoc />
    public override void Dispose()
    {
        var alreadyDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
        if (alreadyDisposed) return;

        // Handlers are detached first so no pipe event reaches the plugin during teardown.
        proxyPipeClient.OnMessage -= OnAvayaOneXAgentEventHandler;
        proxyPipeClient.OnConnected -= OnProxyPipeConnected;

        // DeviceDisconnected is sent while the pipe client is still running, before it is stopped
        // below.
        ResetActiveDeviceInternal();

        // The proxy is stopped and its pending restart cancelled before the pipe client is
        // stopped.
        proxyProcessManager.Dispose();
        proxyPipeClient.Stop();
        proxyPipeClient.Dispose();

        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public override bool Initialize()
    {
        try
        {
            logger.LogInformation("Initializing AvayaOneXAgent Plugin");

            // Calls and device state left by an earlier run are cleared before anything new
            // starts.
            ResetActiveDeviceInternal();

            // The proxy is started first so its pipe server can come up. The client retries every
            // 1000 ms until the connection succeeds.
            proxyProcessManager.Start();
            // Handlers are attached before Start so the first OnConnected is not missed.
            proxyPipeClient.OnMessage += OnAvayaOneXAgentEventHandler;
            proxyPipeClient.OnConnected += OnProxyPipeConnected;
            proxyPipeClient.Start();
            // An active device is requested right away, without waiting for the pipe to connect.
            OnActiveDeviceRequested();

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to initialize AvayaOneXAgent plugin");

            // Cleanup: Clean up resources that might have been initialized before the exception
            try
            {
                proxyPipeClient.OnMessage -= OnAvayaOneXAgentEventHandler;
            }
            catch (Exception cleanupEx)
            {
                logger.LogError(cleanupEx, "Error unregistering event handler during cleanup");
            }
            try
            {
                proxyPipeClient.OnConnected -= OnProxyPipeConnected;
            }
            catch (Exception cleanupEx)
            {
                logger.LogError(cleanupEx, "Error unregistering event handler during cleanup");
            }

            // This also cancels any restart the manager has scheduled.
            proxyProcessManager.Stop();

            try
            {
                proxyPipeClient.Stop();
            }
            catch (Exception cleanupEx)
            {
                logger.LogError(cleanupEx, "Error stopping proxy pipe client during cleanup");
            }
        }

        return false;
    }

    /// <inheritdoc />
    public override void ResetActiveDevice()
    {
        logger.LogInformation("ResetActiveDevice() AvayaOneXAgent plugin reset active device");
        // The public reset only asks the host to choose again. Tracked calls and mute state are
        // kept.
        OnActiveDeviceRequested();
    }

    /// <summary>
    /// Errors are logged and swallowed so a disconnect or Dispose can carry on.
    /// </summary>
    private void ResetActiveDeviceInternal()
    {
        try
        {
            // Tracking is cleared before the send, so the DeviceDisconnected command below carries
            // call id 0.
            callTracker.Clear();

            SendOnDeviceChangedCommand(AvayaOneXAgentCallCommandState.DeviceDisconnected);

            lock (activeDeviceLock)
            {
                hasActiveDevice = false;
                activeMuteState = default;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to reset active device in AvayaOneXAgent plugin");
        }
    }

    /// <inheritdoc />
    public override void SendAnswerCallRequest(Guid callId)
    {
        try
        {
            // The host Guid is translated to the proxy's native id. Untracked calls are logged and
            // dropped.
            var trackedCall = callTracker.FindByGuid(callId);
            if (trackedCall is null)
            {
                logger.LogWarning("SendAnswerCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendAvayaOneXAgentAcceptCallCommand(trackedCall.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send answer call command to AvayaOneXAgent");
        }
    }

    /// <inheritdoc />
    public override void SendEndCallRequest(Guid callId)
    {
        try
        {
            var trackedCall = callTracker.FindByGuid(callId);
            if (trackedCall is null)
            {
                logger.LogWarning("SendEndCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendAvayaOneXAgentTerminateCallCommand(trackedCall.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send terminate call command to AvayaOneXAgent");
        }
    }

    /// <inheritdoc />
    public override void SendFlashRequest(Guid callId)
    {
        // Flash is left to the host side.
        logger.LogDebug("SendFlashRequest() not supported by AvayaOneXAgent, handled by CallManager.");
        return;
    }

    /// <inheritdoc />
    public override void SendHoldCallRequest(Guid callId)
    {
        try
        {
            var trackedCall = callTracker.FindByGuid(callId);
            if (trackedCall is null)
            {
                logger.LogWarning("SendHoldCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendAvayaOneXAgentHoldCallCommand(trackedCall.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send hold call command to AvayaOneXAgent");
        }
    }

    /// <inheritdoc />
    public override void SendRejectCallRequest(Guid callId) { }

    /// <inheritdoc />
    public override void SendResumeCallRequest(Guid callId)
    {
        try
        {
            var trackedCall = callTracker.FindByGuid(callId);
            if (trackedCall is null)
            {
                logger.LogWarning("SendResumeCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendAvayaOneXAgentResumeCallCommand(trackedCall.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send resume call command to AvayaOneXAgent");
        }
    }

    /// <inheritdoc />
    public override void SendSetMuteRequest(bool isMute)
    {
        try
        {
            // Check if state is already what we want - avoid unnecessary actions
            lock (activeDeviceLock)
            {
                // A null state never matches, so after a device change the first request is always
                // sent.
                if (activeMuteState == isMute)
                {
                    logger.LogInformation("SendSetMuteRequest() mute={IsMute} skipped - state unchanged", isMute);
                    return;
                }

                // The state is recorded before the command is sent.
                activeMuteState = isMute;
            }

            SendAvayaOneXAgentMuteCommand(isMute);

            // The host is told at once, not after the proxy confirms. The proxy's matching mute
            // event is then skipped by HandleMuteOn and HandleMuteOff, because the state already
            // matches.
            if (isMute) OnCallMuted(); else OnCallUnmuted();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send mute device command to AvayaOneXAgent");
        }
    }

    /// <inheritdoc />
    public override bool SetActiveDevice(SoftphoneActiveDeviceInfo dev)
    {
        try
        {
            logger.LogInformation("SetActiveDevice() AvayaOneXAgent plugin set new active device {DeviceName}", dev.DeviceName);

            // The command is sent before the flag is set. Events arriving in between still get a
            // DeviceDisconnected reply.
            SendOnDeviceChangedCommand(AvayaOneXAgentCallCommandState.DeviceConnected);

            lock (activeDeviceLock)
            {
                hasActiveDevice = true;
                // A new device starts with its mute state unknown.
                activeMuteState = default;
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set active device in AvayaOneXAgent");
        }

        return false;
    }

    private void SendAvayaOneXAgentAcceptCallCommand(uint callId)
    {
        proxyPipeClient.Send(new AvayaOneXAgentMessage(AvayaOneXAgentCallCommandState.AcceptCall, callId));
    }

    private void SendAvayaOneXAgentTerminateCallCommand(uint callId)
    {
        proxyPipeClient.Send(new AvayaOneXAgentMessage(AvayaOneXAgentCallCommandState.TerminateCall, callId));
    }

    private void SendAvayaOneXAgentMuteCommand(bool isMute)
    {
        var commandState = isMute ? AvayaOneXAgentCallCommandState.MuteOnCall : AvayaOneXAgentCallCommandState.MuteOffCall;
        // Mute targets the most recently added call, or id 0 when none is tracked.
        var callId = callTracker.GetLastAddedCall()?.NativeId ?? 0u;

        proxyPipeClient.Send(new AvayaOneXAgentMessage(commandState, callId));
    }

    private void SendAvayaOneXAgentHoldCallCommand(uint callId)
    {
        proxyPipeClient.Send(new AvayaOneXAgentMessage(AvayaOneXAgentCallCommandState.HoldCall, callId));
    }

    private void SendAvayaOneXAgentResumeCallCommand(uint callId)
    {
        proxyPipeClient.Send(new AvayaOneXAgentMessage(AvayaOneXAgentCallCommandState.ResumeCall, callId));
    }

    private void SendOnDeviceChangedCommand(AvayaOneXAgentCallCommandState commandState)
    {
        var callId = callTracker.GetLastAddedCall()?.NativeId ?? 0u;

        proxyPipeClient.Send(new AvayaOneXAgentMessage(commandState, callId));
    }

    private void OnAvayaOneXAgentEventHandler(AvayaOneXAgentMessage message)
    {
        var hasDevice = false;

        // The flag is read under the lock, but handlers run outside it, so no call notification is
        // raised while activeDeviceLock is held.
        lock (activeDeviceLock)
        {
            hasDevice = hasActiveDevice;
        }

        // Without an active device every event is dropped, including new calls, and the proxy is
        // told the device is disconnected.
        if (!hasDevice)
        {
            SendOnDeviceChangedCommand(AvayaOneXAgentCallCommandState.DeviceDisconnected);
            return;
        }

        switch (message.EventState)
        {
            case AvayaOneXAgentCallEventState.IncomingCall:
                HandleIncomingCall(message);
                break;
            case AvayaOneXAgentCallEventState.OutgoingCall:
                HandleOutgoingCall(message);
                break;
            case AvayaOneXAgentCallEventState.TerminateCall:
                HandleTerminateCall(message);
                break;
            case AvayaOneXAgentCallEventState.AnsweredCall:
                HandleAnsweredCall(message);
                break;
            case AvayaOneXAgentCallEventState.MuteOnCall:
                HandleMuteOn(message);
                break;
            case AvayaOneXAgentCallEventState.HoldCall:
                HandleHoldCall(message);
                break;
            case AvayaOneXAgentCallEventState.ResumeCall:
                HandleResumeCall(message);
                break;
            case AvayaOneXAgentCallEventState.MuteOffCall:
                HandleMuteOff(message);
                break;
            case AvayaOneXAgentCallEventState.DeviceConnected:
                // The device state is echoed back to the proxy.
                SendOnDeviceChangedCommand(AvayaOneXAgentCallCommandState.DeviceConnected);
                break;
            // InsertCall, and any state not listed, is ignored.
            case AvayaOneXAgentCallEventState.InsertCall:
                break;
        }
    }

    private void HandleIncomingCall(AvayaOneXAgentMessage message)
    {
        // message.value carries the proxy's native call id.
        var trackedCall = callTracker.RegisterCall(message.value);
        OnIncomingCallRinging(trackedCall.CallGuid);
    }

    private void HandleOutgoingCall(AvayaOneXAgentMessage message)
    {
        var trackedCall = callTracker.RegisterCall(message.value);
        OnOutgoingCallStarted(trackedCall.CallGuid);
    }

    private void HandleTerminateCall(AvayaOneXAgentMessage message)
    {
        // A terminate for an untracked id is ignored without a notification.
        var trackedCall = callTracker.RemoveCall(message.value);
        if (trackedCall is not null)
        {
            OnCallEnded(trackedCall.CallGuid);
        }
    }

    private void HandleAnsweredCall(AvayaOneXAgentMessage message)
    {
        // An answer for an id that was never announced is registered first, so OnCallAccepted
        // always receives a Guid.
        var trackedCall = callTracker.FindByNativeId(message.value);
        if (trackedCall is null)
        {
            trackedCall = callTracker.RegisterCall(message.value);
        }

        OnCallAccepted(trackedCall.CallGuid);
    }

    private void HandleMuteOn(AvayaOneXAgentMessage message)
    {
        // Mute events need a tracked call but are not matched to a particular id.
        var trackedCall = callTracker.GetLastAddedCall();
        if (trackedCall is null)
        {
            logger.LogWarning("Mute-on event received but no active call found");
            return;
        }

        lock (activeDeviceLock)
        {
            // This skips the proxy's echo of a mute already applied through SendSetMuteRequest.
            if (activeMuteState == true)
            {
                logger.LogInformation("HandleMuteOn() skipped - mute state already true");
                return;
            }

            activeMuteState = true;
        }

        OnCallMuted();
    }

    private void HandleMuteOff(AvayaOneXAgentMessage message)
    {
        var trackedCall = callTracker.GetLastAddedCall();
        if (trackedCall is null)
        {
            logger.LogWarning("Mute-off event received but no active call found");
            return;
        }

        lock (activeDeviceLock)
        {
            if (activeMuteState == false)
            {
                logger.LogInformation("HandleMuteOff() skipped - mute state already false");
                return;
            }

            activeMuteState = false;
        }

        OnCallUnmuted();
    }

    private void HandleHoldCall(AvayaOneXAgentMessage message)
    {
        // An id of 0 names no call, so the most recently added call is used instead.
        var trackedCall = message.value != 0
            ? callTracker.FindByNativeId(message.value)
            : callTracker.GetLastAddedCall();
        if (trackedCall is null)
        {
            logger.LogWarning("Hold event received but call {CallId} is not tracked", message.value);
            return;
        }

        OnCallHeld(trackedCall.CallGuid);
    }

    private void HandleResumeCall(AvayaOneXAgentMessage message)
    {
        // As with hold, an id of 0 falls back to the most recently added call.
        var trackedCall = message.value != 0
            ? callTracker.FindByNativeId(message.value)
            : callTracker.GetLastAddedCall();
        if (trackedCall is null)
        {
            logger.LogWarning("Resume event received but call {CallId} is not tracked", message.value);
            return;
        }

        OnCallResumed(trackedCall.CallGuid);
    }
}
