/*
 * Bridges the host's softphone plugin model to Jabber over a single local named pipe carrying
 * binary JabberMessage records. Host requests arrive with Guid call ids. The call tracker maps
 * them to Jabber's uint native ids, and each request becomes a CallEvent message stamped with the
 * currently selected device path. Incoming messages are string-corrected, logged and dispatched by
 * msgId, then by call or device state, into base-class notifications. The active device path and
 * the last-answered call id share one lock and gate most traffic: while no device is selected,
 * outgoing commands are dropped and incoming call events are ignored. Initialize subscribes and
 * starts the pipe before any messages flow, and Dispose unhooks and tears it down once.
 */
using CallControl.Softphones;
using CallControl.Utilities.Pipe;
using CallControl.Utilities.Pipe.Message;
using CallControl.Utilities.Pipe.Server;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Jabber;

/// <summary>
/// Represents a software-based telephony solution that is designed to work with
/// Cisco Jabber, providing comprehensive management and control of audio call
/// operations, including accepting, terminating and managing audio calls.
/// </summary>
public class JabberPlugin : BaseSoftphonePlugin, IDisposable
{
    private readonly ILogger<JabberPlugin> logger;
    private readonly IPipeServer<JabberMessage> jabberPipeServer;
    /// <summary>
    /// 0 while live and 1 once Dispose has started. It is swapped atomically so the teardown runs
    /// at most once, even under concurrent Dispose calls.
    /// </summary>
    private int _disposed = 0;
    /// <summary>
    /// Maps Jabber's uint call ids to the Guids the host uses. Entries are added only by incoming
    /// call events and removed only by reject or terminate events, never by the outgoing
    /// Send*Request methods.
    /// </summary>
    private readonly IPluginCallTracker<uint> callTracker;
    /// <summary>
    /// Native id of the call most recently answered through SendAnswerCallRequest, or 0 when none
    /// is pending. It is read and written only under activeDevicePathLock and lets
    /// HandleTerminateCall swallow one TerminateCall for that id.
    /// </summary>
    private uint lastAcceptedCallId;

    /// <summary>
    /// Empty means no device is selected. Every Send*Command and HandleJabberCallEvent checks this
    /// first, and each outgoing message copies it into devicePath.
    /// </summary>
    private string activeDevicePath = string.Empty;
    /// <summary>
    /// Guards both activeDevicePath and lastAcceptedCallId. A C# lock is reentrant, which lets
    /// HandleGetActiveDevice call SendOnDeviceAddedCommand while already holding it.
    /// </summary>
    private readonly object activeDevicePathLock = new();

    /// <summary>
    /// Configuration for Jabber Pipe connection.
    /// </summary>
    private static class JabberPipeConfig
    {
        public const string ServerName = "JabberPipeServer";
        public const string JabberPipeName = "lorvofen_jabber_pipe";
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide kernel namespace rather than the
        /// per-session one.
        /// </summary>
        public const string JabberMutexName = "Global\\BDA8E61F-CF29-4b7a-95B5-2CC7D1EFA5E6";
        /// <summary>
        /// Only one client connection can be open on the pipe at a time.
        /// </summary>
        public const int MaxPipeInstances = 1;
        public static readonly PipeDirection PipeDirection = PipeDirection.InOut;
        public static readonly PipeTransmissionMode TransmissionMode = PipeTransmissionMode.Byte;
        /// <summary>
        /// CurrentUserOnly restricts the pipe to clients running as the same user, and Asynchronous
        /// enables overlapped I/O on it.
        /// </summary>
        public static readonly PipeOptions PipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
    }

    public JabberPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, PluginId pluginId, string pluginName) : base(pluginGuid, pluginId, pluginName)
    {
        logger = loggerFactory.CreateLogger<JabberPlugin>();
        callTracker = new PluginCallTracker<uint>(loggerFactory.CreateLogger<PluginCallTracker<uint>>());
        // The server is created but not started. Subscribing to OnMessage and calling Start both
        // happen in Initialize.
        jabberPipeServer = CreateJabberPipeServer(loggerFactory);
    }

    /// <summary>
    /// Static, so it depends only on the logger factory. The codec pairs MessageBinarySerializer's
    /// Serialize and Deserialize delegates, so both directions of the pipe use the same binary
    /// layout for JabberMessage.
    /// </summary>
    private static IPipeServer<JabberMessage> CreateJabberPipeServer(ILoggerFactory loggerFactory)
    {
        var config = new PipeServerConfig
        {
            ServerName = JabberPipeConfig.ServerName,
            PipeName = JabberPipeConfig.JabberPipeName,
            MutexName = JabberPipeConfig.JabberMutexName,
            Direction = JabberPipeConfig.PipeDirection,
            MaxInstances = JabberPipeConfig.MaxPipeInstances,
            TransmissionMode = JabberPipeConfig.TransmissionMode,
            Options = JabberPipeConfig.PipeOptions
        };

        var codec = new MessageBinaryCodec<JabberMessage>(
            MessageBinarySerializer<JabberMessage>.Serialize,
            MessageBinarySerializer<JabberMessage>.Deserialize);

        return new PipeServer<JabberMessage>(
            config,
            codec,
            loggerFactory.CreateLogger<PipeServer<JabberMessage>>());
    }

    public override string PluginVersion => "1.0.0";

    public override void Dispose()
    {
        // Interlocked.Exchange returns the previous value. The first call sees 0 and proceeds; any
        // later call sees 1 and returns immediately.
        var doDispose = System.Threading.Interlocked.Exchange(ref _disposed, 1) == 1;
        if (doDispose)
        {
            return;
        }

        // Unhooked first so that no incoming event can be handled while the device is cleared and
        // the pipe is shut down.
        jabberPipeServer.OnMessage -= OnJabberEvent;

        // Clears only the local device path; nothing is sent to Jabber.
        ResetActiveDevice();

        jabberPipeServer.Stop();
        jabberPipeServer.Dispose();
    }
    
    public override bool Initialize()
    {
        try
        {
            logger.LogInformation("Initializing Jabber Plugin");

            // Subscribed before Start, so a message arriving as soon as the server listens is not
            // missed.
            jabberPipeServer.OnMessage += OnJabberEvent;

            jabberPipeServer.Start();

            // Raises the base-class request for the host to supply the active device. Until
            // SetActiveDevice stores one, outgoing commands are dropped and incoming call events
            // are ignored.
            base.OnActiveDeviceRequested();

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to initialize Jabber plugin");
            // Each cleanup step has its own try, so a failure while unsubscribing still lets the
            // server be stopped. The caller then receives false.
            try { jabberPipeServer.OnMessage -= OnJabberEvent; }
            catch (Exception exOnMsg) {
                logger.LogError(exOnMsg, "Error unregistering event handler during cleanup");
            }
            try { jabberPipeServer.Stop(); }
            catch (Exception exStop) {
                logger.LogError(exStop, "Error stopping pipe server during cleanup");
            }
        }
        return false;
    }

    public override void ResetActiveDevice()
    {
        try
        {
            lock (activeDevicePathLock)
            {
                // Resetting when no device is set only logs a warning; no exception is raised and
                // nothing else changes.
                if (string.IsNullOrEmpty(activeDevicePath))
                {
                    logger.LogWarning("ResetActiveDevice() Jabber plugin has no active device set!");
                    return;
                }

                activeDevicePath = string.Empty;
            }

            logger.LogInformation("ResetActiveDevice() Jabber plugin reset active device");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to reset active device in Jabber plugin");
        }
    }

    #region Request communication commands

    public override void SendAnswerCallRequest(Guid callId)
    {
        try
        {
            // A Guid the tracker does not know is dropped with a warning. The end, hold, reject
            // and resume requests follow the same lookup-then-send pattern.
            var call = callTracker.FindByGuid(callId);
            if (call == null)
            {
                logger.LogWarning("SendAnswerCallRequest() call {CallId} not tracked", callId);
                return;
            }

            // Recorded before sending, so that a TerminateCall from Jabber for this id can be
            // recognised and skipped once. Example: answering native call 42 sets this to 42; the
            // next TerminateCall for 42 is ignored and resets it to 0. The value is stored even if
            // the accept command is then skipped for lack of a device.
            lock (activeDevicePathLock) { lastAcceptedCallId = call.NativeId; }

            SendJabberAcceptCallCommand(call.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send answer call command to Jabber");
        }
    }


    public override void SendEndCallRequest(Guid callId)
    {
        try
        {
            var call = callTracker.FindByGuid(callId);
            if (call == null)
            {
                logger.LogWarning("SendEndCallRequest() call {CallId} not tracked", callId);
                return;
            }

            // The tracker entry is left in place here. It is removed only when Jabber reports the
            // reject or termination.
            SendJabberTerminateCallCommand(call.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send terminate call command to Jabber");
        }
    }

    public override void SendFlashRequest(Guid callId)
    {
        // Only logs; no message is sent to Jabber and no call state changes.
        logger.LogDebug(
            "SendFlashRequest() not supported by Jabber, handled by CallManager.");
    }

    public override void SendHoldCallRequest(Guid callId)
    {
        try
        {
            var call = callTracker.FindByGuid(callId);
            if (call == null)
            {
                logger.LogWarning("SendHoldCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendJabberHoldCallCommand(call.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send hold call command to Jabber");
        }
    }

    public override void SendRejectCallRequest(Guid callId)
    {
        try
        {
            var call = callTracker.FindByGuid(callId);
            if (call == null)
            {
                logger.LogWarning("SendRejectCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendJabberRejectCallCommand(call.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send reject call command to Jabber");
        }
    }

    public override void SendResumeCallRequest(Guid callId)
    {
        try
        {
            var call = callTracker.FindByGuid(callId);
            if (call == null)
            {
                logger.LogWarning("SendResumeCallRequest() call {CallId} not tracked", callId);
                return;
            }

            SendJabberResumeCallCommand(call.NativeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send resume call command to Jabber");
        }
    }

    public override void SendSetMuteRequest(bool isMute)
    {
        try
        {
            // Mute targets whichever call the tracker added last, not a call chosen by the host.
            var activeCall = callTracker.GetLastAddedCall();
            if (activeCall == null)
            {
                logger.LogWarning("SendSetMuteRequest() ignored - no active call tracked");
                return;
            }

            logger.LogInformation(
                "SendSetMuteRequest() callId={CallId}, new state={NewMute}",
                activeCall.NativeId,
                isMute);

            SendJabberMuteCommand(isMute, activeCall.NativeId);

            // Raised as soon as the send call returns, without waiting for Jabber's MuteOn or
            // MuteOff event. HandleMuteOn and HandleMuteOff raise the same notifications when that
            // event arrives.
            if (isMute) { base.OnCallMuted(); }
            else { base.OnCallUnmuted(); }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send mute device command to Jabber");
        }
    }

    public override bool SetActiveDevice(SoftphoneActiveDeviceInfo dev)
    {
        try
        {
            lock (activeDevicePathLock)
            {
                // The comparison ignores letter case, so a path that differs only in case counts
                // as the same device. In that case nothing is resent and the method still returns
                // true.
                if (!string.IsNullOrEmpty(activeDevicePath) &&
                    string.Equals(activeDevicePath, dev.SystemPath, StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogWarning("SetActiveDevice() Jabber plugin already has set the same device!");
                    return true;
                }

                logger.LogInformation("SetActiveDevice() Jabber plugin set new active device {DeviceName}",
                    dev.DeviceName);
                
                activeDevicePath = dev.SystemPath;
            }

            // Sent outside the lock. SendOnDeviceAddedCommand re-reads the path under the lock, so
            // if a reset lands in between, the notification is skipped.
            SendOnDeviceAddedCommand();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set active device in Jabber");
        }
        return false;
    }


    /// <summary>
    /// The message is built under the lock so the emptiness check and devicePath come from one
    /// snapshot, and it is sent after the lock is released. All six call commands use msgId
    /// CallEvent, device DeviceAdded, empty name and number, pid 0 and zero-filled 64-byte option
    /// and value buffers. Only state and id differ between them.
    /// </summary>
    private void SendJabberAcceptCallCommand(uint callId)
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendJabberAcceptCallCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.CallEvent,
                state = JabberCallState.AcceptCall,
                device = DeviceState.DeviceAdded,
                id = callId,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    private void SendJabberTerminateCallCommand(uint callId)
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendJabberTerminateCallCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.CallEvent,
                state = JabberCallState.TerminateCall,
                device = DeviceState.DeviceAdded,
                id = callId,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    private void SendJabberRejectCallCommand(uint callId)
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendJabberRejectCallCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.CallEvent,
                state = JabberCallState.RejectCall,
                device = DeviceState.DeviceAdded,
                id = callId,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    private void SendJabberMuteCommand(bool isMute, uint callId)
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendJabberMuteCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.CallEvent,
                state = isMute ? JabberCallState.MuteOn : JabberCallState.MuteOff,
                device = DeviceState.DeviceAdded,
                id = callId,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    private void SendJabberHoldCallCommand(uint callId)
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendJabberHoldCallCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.CallEvent,
                state = JabberCallState.HoldCall,
                device = DeviceState.DeviceAdded,
                id = callId,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    private void SendJabberResumeCallCommand(uint callId)
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendJabberResumeCallCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.CallEvent,
                state = JabberCallState.ResumeCall,
                device = DeviceState.DeviceAdded,
                id = callId,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    /// <summary>
    /// Announces the selected device to Jabber with a DeviceEvent message, state DeviceChanged and
    /// id 0. Unlike the call commands, it carries no call id.
    /// </summary>
    private void SendOnDeviceAddedCommand()
    {
        JabberMessage message;

        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                logger.LogWarning("SendOnDeviceAddedCommand() ignored - no active device");
                return;
            }

            message = new JabberMessage
            {
                msgId = MessageType.DeviceEvent,
                state = JabberCallState.DeviceChanged,
                device = DeviceState.DeviceAdded,
                id = 0,
                devicePath = activeDevicePath!,
                name = string.Empty,
                number = string.Empty,
                option = new byte[64],
                value = new byte[64],
                pid = 0
            };
        }
        SendJabberMessage(message);
    }

    #endregion Request communication commands

    #region Event handling

    private void OnJabberEvent(JabberMessage jabberMessage)
    {
        // The three string fields are passed through PipeStringEncoding.FixUtf8AsUtf16 before
        // logging or dispatch, so handlers and the host see the converted text.
        jabberMessage.devicePath = PipeStringEncoding.FixUtf8AsUtf16(jabberMessage.devicePath);
        jabberMessage.name = PipeStringEncoding.FixUtf8AsUtf16(jabberMessage.name);
        jabberMessage.number = PipeStringEncoding.FixUtf8AsUtf16(jabberMessage.number);

        LogIncomingMessage(jabberMessage);

        try
        {
            // Any other msgId is ignored after the log line above. Handler exceptions are caught
            // below, so they never propagate back to the pipe server that raised OnMessage.
            switch (jabberMessage.msgId)
            {
                case MessageType.CallEvent:
                    HandleJabberCallEvent(jabberMessage);
                    break;
                case MessageType.DeviceEvent:
                    HandleJabberDeviceEvent(jabberMessage);
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to handle Jabber event");
        }
    }

    private void HandleJabberDeviceEvent(JabberMessage jabberMessage)
    {
        // Only GetActiveDevice and SetActiveDevice are handled; other device states fall through
        // silently.
        switch (jabberMessage.device)
        {
            case DeviceState.GetActiveDevice:
                HandleGetActiveDevice(jabberMessage);
                break;
            case DeviceState.SetActiveDevice:
                HandleSetActiveDevice(jabberMessage);
                break;
        }
    }

    /// <summary>
    /// Forwards Jabber's own device choice to the host through OnDeviceSelected. activeDevicePath
    /// is not changed here; only SetActiveDevice changes it.
    /// </summary>
    private void HandleSetActiveDevice(JabberMessage jabberMessage)
    {
        logger.LogInformation(
           "HandleSetActiveDevice() Device selected - Name: {DeviceName}, Path: {DevicePath}, PID: 0x{Pid}",
           jabberMessage.name,
           jabberMessage.devicePath,
           jabberMessage.pid.ToString("X"));

        base.OnDeviceSelected(new SoftphoneSelectedDevice
        {
            DeviceName = jabberMessage.name,
            DevicePath = jabberMessage.devicePath,
            DevicePid = jabberMessage.pid
        });
    }

    /// <summary>
    /// A request from Jabber for the active device gets a DeviceAdded reply only when a device is
    /// set; otherwise no reply goes out. On this path the nested lock in SendOnDeviceAddedCommand
    /// succeeds because the thread already holds it, so the send happens while the lock is held.
    /// </summary>
    private void HandleGetActiveDevice(JabberMessage jabberMessage)
    {
        lock (activeDevicePathLock)
        {
            if (!string.IsNullOrEmpty(activeDevicePath))
            {
                SendOnDeviceAddedCommand();
            }
        }
    }

    private void HandleJabberCallEvent(JabberMessage jabberMessage)
    {
        // Call events are dropped entirely while no device is selected. The check is made once on
        // entry, and the lock is released before dispatch.
        lock (activeDevicePathLock)
        {
            if (string.IsNullOrEmpty(activeDevicePath))
            {
                return;
            }
        }

        switch (jabberMessage.state)
        {
            case JabberCallState.IncomingCall:
                HandleIncomingCall(jabberMessage);
                break;
            case JabberCallState.OutgoingCall:
                HandleOutgoingCall(jabberMessage);
                break;
            case JabberCallState.RejectCall:
                HandleRejectCall(jabberMessage);
                break;
            case JabberCallState.TerminateCall:
                HandleTerminateCall(jabberMessage);
                break;
            case JabberCallState.AnsweredCall:
                HandleAnsweredCall(jabberMessage);
                break;
            case JabberCallState.InsertCall:
                HandleInsertCall(jabberMessage);
                break;
            case JabberCallState.MuteOn:
                HandleMuteOn(jabberMessage);
                break;
            case JabberCallState.MuteOff:
                HandleMuteOff(jabberMessage);
                break;
            case JabberCallState.HoldCall:
                HandleHoldCall(jabberMessage);
                break;
            case JabberCallState.ResumeCall:
                HandleResumeCall(jabberMessage);
                break;
        }
    }

    private void HandleIncomingCall(JabberMessage jabberMessage)
    {
            var nativeCallId = jabberMessage.id;
            var call = callTracker.RegisterCall(nativeCallId);
            base.OnIncomingCallRinging(call.CallGuid);
    }

    /// <summary>
    /// Handled like an incoming call, except the host is told the call was started rather than
    /// ringing.
    /// </summary>
    private void HandleOutgoingCall(JabberMessage jabberMessage)
    {
            var nativeCallId = jabberMessage.id;
            var call = callTracker.RegisterCall(nativeCallId);
            base.OnOutgoingCallStarted(call.CallGuid);
    }

    /// <summary>
    /// Example: with calls 5 and 9 tracked, rejecting 5 leaves a count of 1, so OnCallEnded fires
    /// for 5's Guid. Rejecting 9 next leaves 0, so OnAllCallsEnded fires instead and OnCallEnded is
    /// skipped. A reject for an untracked id while other calls remain raises nothing.
    /// </summary>
    private void HandleRejectCall(JabberMessage jabberMessage)
    {
            var nativeCallId = jabberMessage.id;
            var call = callTracker.RemoveCall(nativeCallId);
            if (callTracker.Count == 0)
            {
                base.OnAllCallsEnded();
                return;
            }
            if (call != null) { base.OnCallEnded(call.CallGuid); }
    }

    private void HandleTerminateCall(JabberMessage jabberMessage)
    {
        lock (activeDevicePathLock)
        {
            // Bug in Jabber:
            // When answer is initiated by headset button,
            // Jabber sends terminate call event instead of answered call.
            // Once that call ends, Jabber sends end call event for the same call.
            // Ignore that terminate call event.
            if (lastAcceptedCallId == jabberMessage.id)
            {
                // Cleared so that only the first TerminateCall for that id is swallowed; the next
                // one for the same id removes the call normally.
                lastAcceptedCallId = 0;
                logger.LogInformation(
                    "HandleTerminateCall() Ignored unexpected terminate call event for the call accepted using headset button." +
                    "AnsweredCall event was expected instead. This is bug in Jabber app.");
                return;
            }
        }

        // Same end-of-call logic as HandleRejectCall, with one difference. An untracked id while
        // calls remain still raises OnCallEnded, using a freshly generated Guid that matches no
        // tracked call.
        var nativeCallId = jabberMessage.id;
        var call = callTracker.RemoveCall(nativeCallId);
        if (callTracker.Count == 0)
        {
            base.OnAllCallsEnded();
            return;
        }
        base.OnCallEnded(call?.CallGuid ?? Guid.NewGuid());
    }

    private void HandleAnsweredCall(JabberMessage jabberMessage)
    {
        // Any answer clears the pending marker, even one for a different call id, so a later
        // TerminateCall is processed normally.
        lock (activeDevicePathLock) { lastAcceptedCallId = 0; }

        var nativeCallId = jabberMessage.id;
        // A call answered without an earlier incoming or outgoing event is registered here, so the
        // host still gets a Guid for it.
        var call = callTracker.FindByNativeId(nativeCallId);
        if (call == null)
        {
            call = callTracker.RegisterCall(nativeCallId);
        }
        base.OnCallAccepted(call.CallGuid);
    }

    /// <summary>
    /// Registers only ids the tracker lacks and reports them as outgoing calls. An id that is
    /// already tracked produces no notification.
    /// </summary>
    private void HandleInsertCall(JabberMessage jabberMessage)
    {
        var nativeCallId = jabberMessage.id;
        var call = callTracker.FindByNativeId(nativeCallId);
        if (call is not null)
        {
            return;
        }

        logger.LogInformation(
            "HandleInsertCall() Restoring untracked call {CallId} after device reconnect.",
            nativeCallId);

        call = callTracker.RegisterCall(nativeCallId);
        base.OnOutgoingCallStarted(call.CallGuid);
    }

    private void HandleMuteOn(JabberMessage jabberMessage)
    {
        // The message's own id is not used. The last-added call only confirms that some call
        // exists and supplies the id for the log; HandleMuteOff works the same way.
        var activeCall = callTracker.GetLastAddedCall();
        if (activeCall == null)
        {
            logger.LogWarning("HandleMuteOn() ignored - no active call in progress");
            return;
        }
        logger.LogInformation("HandleMuteOn() callId={CallId}", activeCall.NativeId);
        base.OnCallMuted();
    }

    private void HandleMuteOff(JabberMessage jabberMessage)
    {
        var activeCall = callTracker.GetLastAddedCall();
        if (activeCall == null)
        {
            logger.LogWarning("HandleMuteOff() ignored - no active call in progress");
            return;
        }
        logger.LogInformation("HandleMuteOff() callId={CallId}", activeCall.NativeId);
        base.OnCallUnmuted();
    }

    private void HandleHoldCall(JabberMessage jabberMessage)
    {
        var nativeCallId = jabberMessage.id;
        // Hold and resume events for untracked ids are logged and dropped; nothing is registered
        // for them.
        var call = callTracker.FindByNativeId(nativeCallId);
        if (call == null)
        {
            logger.LogWarning("Hold event received but call {CallId} is not tracked", nativeCallId);
            return;
        }

        base.OnCallHeld(call.CallGuid);
    }

    private void HandleResumeCall(JabberMessage jabberMessage)
    {
        var nativeCallId = jabberMessage.id;
        var call = callTracker.FindByNativeId(nativeCallId);
        if (call == null)
        {
            logger.LogWarning("Resume event received but call {CallId} is not tracked", nativeCallId);
            return;
        }

        base.OnCallResumed(call.CallGuid);
    }

    #endregion Event handling

    #region Helper methods

    private void LogIncomingMessage(JabberMessage message)
    {
            // The pid is rendered in hexadecimal by the :X format specifier after a literal 0x.
            logger.LogInformation(
                "[Jabber --> App] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | " +
                "Device: {DeviceName} (Path: {DevicePath}, PID: 0x{DevicePid:X}) | " +
                "Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.msgId,
                message.state,
                message.device,
                message.name,
                message.devicePath,
                message.pid,
                message.name,
                message.number,
                message.id);
    }

    private void LogOutgoingMessage(JabberMessage message)
    {
            logger.LogInformation(
                "[App --> Jabber] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | " +
                "Device: {DeviceName} (Path: {DevicePath}, PID: 0x{DevicePid:X}) | " +
                "Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.msgId,
                message.state,
                message.device,
                message.name,
                message.devicePath,
                message.pid,
                message.name,
                message.number,
                message.id);
    }

    /// <summary>
    /// Every outgoing message passes through here, so each one is logged just before it is handed
    /// to the pipe server.
    /// </summary>
    private void SendJabberMessage(JabberMessage message)
    {
        LogOutgoingMessage(message);
        jabberPipeServer.Send(message);
    }
    #endregion Helper methods
}
