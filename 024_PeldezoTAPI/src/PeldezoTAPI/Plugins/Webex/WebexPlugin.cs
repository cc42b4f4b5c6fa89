/*
 * Connects a Webex client to the softphone plugin base over one named pipe that carries
 * WebexMessage values in both directions. Requests from the application arrive keyed by call Guid,
 * are mapped to Webex's native uint call id through the call tracker, and go out as CallEvent or
 * DeviceEvent messages. Incoming pipe messages, and the synthetic mute messages posted locally,
 * are queued on one sequential processor that calls ProcessWebexMessage; it dispatches on message
 * and call state, updates the tracker and raises the base-class events. Initialize subscribes and
 * starts the pipe server, and Dispose unsubscribes and stops it, running its teardown only once.
 */
using CallControl.Softphones;
using CallControl.Utilities.Event;
using CallControl.Utilities.Pipe;
using CallControl.Utilities.Pipe.Message;
using CallControl.Utilities.Pipe.Server;
using Microsoft.Extensions.Logging;
using System;
using System.IO.Pipes;
using System.Threading;


namespace CallControl.Plugin.Webex
{
    public class WebexPlugin : BaseSoftphonePlugin, IDisposable
    {
        // -----------------------------------------------------------------------
        //  Named pipe configuration
        // -----------------------------------------------------------------------
        private static class WebexPipeConfig
        {
            public const string ServerName = "WebexPipeServer";
            public const string WebexPipeName = "plt_webex_pipe";
            /// <summary>
            /// The Global\ prefix places the named mutex in the machine-wide Windows kernel object
            /// namespace, so the name is shared across user sessions rather than scoped to one.
            /// </summary>
            public const string WebexMutexName = "Global\\0B383D5E-792E-4832-B92E-0E9C9466D0B7";
            /// <summary>
            /// Maximum number of pipe server instances; at 1 only one client connection can be
            /// served at a time.
            /// </summary>
            public const int MaxPipeInstances = 1;
            public static readonly PipeDirection PipeDirection = PipeDirection.InOut;
            /// <summary>
            /// Byte mode carries a plain stream, so the pipe itself keeps no boundaries between
            /// successive WebexMessage values.
            /// </summary>
            public static readonly PipeTransmissionMode TransmissionMode = PipeTransmissionMode.Byte;
            /// <summary>
            /// CurrentUserOnly limits connections to clients running as the same user as this
            /// process; Asynchronous opens the pipe for overlapped I/O.
            /// </summary>
            public static readonly PipeOptions PipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
        }

        private readonly ILogger<WebexPlugin> logger;
        /// <summary>
        /// Built in the constructor but not started there; Initialize attaches OnWebexEvent and
        /// starts it, and Dispose detaches, stops and disposes it.
        /// </summary>
        private readonly IPipeServer<WebexMessage> webexPipeServer;
        /// <summary>
        /// 0 until Dispose first runs, then 1; kept as an int so Interlocked.Exchange can flip it
        /// atomically.
        /// </summary>
        private int _disposed = 0;
        /// <summary>
        /// Maps Webex's native uint call ids to the Guids the rest of the application uses;
        /// Send*Request methods look calls up by Guid, incoming call events by native id.
        /// </summary>
        private readonly IPluginCallTracker<uint> callTracker;
        /// <summary>
        /// Runs ProcessWebexMessage for both pipe messages and the synthetic mute messages built in
        /// SendSetMuteRequest.
        /// </summary>
        private readonly AsyncSequentialEventProcessor<WebexMessage> webexMessageProcessor;
        /// <summary>
        /// True only when the constructor created the processor itself; Dispose disposes it only
        /// then and leaves an injected processor to whoever passed it in.
        /// </summary>
        private readonly bool ownsWebexMessageProcessor;

        /// <summary>
        /// Passes null, so this plugin builds its own processor and owns its disposal.
        /// </summary>
        public WebexPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, PluginId pluginId, string pluginName)
            : this(loggerFactory, pluginGuid, pluginId, pluginName, null)
        {
        }

        // Internal constructor allowing an externally owned message processor.
        internal WebexPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, PluginId pluginId, string pluginName, AsyncSequentialEventProcessor<WebexMessage>? webexMessageProcessor)
            : base(pluginGuid, pluginId, pluginName)
        {
            logger = loggerFactory.CreateLogger<WebexPlugin>();
            callTracker = new PluginCallTracker<uint>(loggerFactory.CreateLogger<PluginCallTracker<uint>>());
            // Only constructs the server; nothing listens on the pipe until Initialize calls
            // Start.
            webexPipeServer = CreateWebexPipeServer(loggerFactory);
            // Must be read from the parameter before the ?? on the next line replaces null with a
            // new processor.
            ownsWebexMessageProcessor = webexMessageProcessor == null;
            // The default processor's callback is ProcessWebexMessage, which is how every posted
            // message reaches the handlers below.
            this.webexMessageProcessor = webexMessageProcessor ?? new AsyncSequentialEventProcessor<WebexMessage>("WebexMessageProcessor", ProcessWebexMessage, loggerFactory.CreateLogger<AsyncSequentialEventProcessor<WebexMessage>>());
        }

        private static IPipeServer<WebexMessage> CreateWebexPipeServer(ILoggerFactory loggerFactory)
        {
            // Gathers the constants of WebexPipeConfig into the server configuration, so every
            // WebexPlugin instance uses the same pipe name, mutex name and options.
            var config = new PipeServerConfig
            {
                ServerName = WebexPipeConfig.ServerName,
                PipeName = WebexPipeConfig.WebexPipeName,
                MutexName = WebexPipeConfig.WebexMutexName,
                Direction = WebexPipeConfig.PipeDirection,
                MaxInstances = WebexPipeConfig.MaxPipeInstances,
                TransmissionMode = WebexPipeConfig.TransmissionMode,
                Options = WebexPipeConfig.PipeOptions
            };

            // The codec pairs the binary serializer's Serialize and Deserialize, which the server
            // uses to turn WebexMessage values into pipe bytes and back.
            var codec = new MessageBinaryCodec<WebexMessage>(
                MessageBinarySerializer<WebexMessage>.Serialize,
                MessageBinarySerializer<WebexMessage>.Deserialize);

            return new PipeServer<WebexMessage>(config, codec, loggerFactory.CreateLogger<PipeServer<WebexMessage>>());
        }

        public override string PluginVersion => "1.0.0";

        public override void Dispose()
        {
            // Exchange returns the previous value, so exactly one caller sees 0 and runs the
            // teardown; every later or concurrent call returns at once.
            bool wasDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            if (wasDisposed)
            {
                return;
            }

            // Detaching first means the server can no longer post new messages to the processor
            // while the server and processor are being shut down.
            webexPipeServer.OnMessage -= OnWebexEvent;

            // ResetActiveDevice only logs, so no message goes over the pipe during disposal.
            ResetActiveDevice();
            webexPipeServer.Stop();
            webexPipeServer.Dispose();

            if (ownsWebexMessageProcessor)
            {
                webexMessageProcessor.Dispose();
            }
        }

        public override bool Initialize()
        {
            try
            {
                logger.LogInformation("Initializing Webex Plugin");

                // The handler is attached before Start so any message received once the server is
                // running already has a subscriber.
                webexPipeServer.OnMessage += OnWebexEvent;
                webexPipeServer.Start();

                // Reached only after Start returned without throwing, so it is skipped when the
                // pipe server fails to start.
                OnActiveDeviceRequested();

                return true;
            }
            catch (Exception e)
            {
                // On any failure the error is logged, the handler detached and the server stopped,
                // and the method returns false instead of throwing; each cleanup step has its own
                // try so a failure detaching does not skip stopping the server.
                logger.LogError(e, "Failed to initialize Webex plugin");
                // Best-effort cleanup in case initialization left partial state behind.
                try
                {
                    webexPipeServer.OnMessage -= OnWebexEvent;
                }
                catch (Exception cleanupEx)
                {
                    logger.LogError(cleanupEx, "Error unregistering event handler during cleanup");
                }

                try
                {
                    webexPipeServer.Stop();
                }
                catch (Exception cleanupEx)
                {
                    logger.LogError(cleanupEx, "Error stopping pipe server during cleanup");
                }
            }

            // Reached only through the catch block; success returns true inside the try.
            return false;
        }

        public override void ResetActiveDevice()
        {
            try
            {
                // Only writes a log entry; no message is sent to Webex and neither the tracker nor
                // any device state changes.
                logger.LogInformation("ResetActiveDevice() Webex plugin reset active device");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to reset active device in Webex plugin");
            }
        }

        public override void SendAnswerCallRequest(Guid callId)
        {
            try
            {
                // Webex addresses calls by its native uint id, so the application Guid is mapped
                // back through the tracker; an unknown Guid logs a warning and sends nothing.
                var trackedCall = callTracker.FindByGuid(callId);
                if (trackedCall == null)
                {
                    logger.LogWarning("SendAnswerCallRequest() call {CallId} not tracked", callId);
                    return;
                }

                SendWebexAcceptCallCommand(trackedCall.NativeId);
            }
            catch (Exception e)
            {
                // Any exception from the lookup or the pipe send is logged and swallowed, so the
                // caller never sees it.
                logger.LogError(e, "Failed to send answer call command to Webex");
            }
        }

        public override void SendEndCallRequest(Guid callId)
        {
            try
            {
                // Sending the command does not remove the call; only HandleTerminateCall or
                // HandleRejectCall remove it, when such an event comes in over the pipe.
                var trackedCall = callTracker.FindByGuid(callId);
                if (trackedCall == null)
                {
                    logger.LogWarning("SendEndCallRequest() call {CallId} not tracked", callId);
                    return;
                }

                SendWebexTerminateCallCommand(trackedCall.NativeId);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to send terminate call command to Webex");
            }
        }

        public override void SendFlashRequest(Guid callId)
        {
            // Flash is not supported by Webex; CallManager handles hang-up + dial for flash events.
            logger.LogDebug("SendFlashRequest() not supported by Webex, handled by CallManager.");
        }

        public override void SendHoldCallRequest(Guid callId)
        {
            try
            {
                // Hold only sends the command; OnCallHeld is raised later by HandleHoldCall when a
                // HoldCall event arrives.
                var trackedCall = callTracker.FindByGuid(callId);
                if (trackedCall == null)
                {
                    logger.LogWarning("SendHoldCallRequest() call {CallId} not tracked", callId);
                    return;
                }

                SendWebexHoldCallCommand(trackedCall.NativeId);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to send hold call command to Webex");
            }
        }

        public override void SendRejectCallRequest(Guid callId)
        {
            try
            {
                // The tracker is left unchanged here; HandleRejectCall removes the call when a
                // RejectCall event arrives.
                var trackedCall = callTracker.FindByGuid(callId);
                if (trackedCall == null)
                {
                    logger.LogWarning("SendRejectCallRequest() call {CallId} not tracked", callId);
                    return;
                }

                SendWebexRejectCallCommand(trackedCall.NativeId);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to send reject call command to Webex");
            }
        }

        public override void SendResumeCallRequest(Guid callId)
        {
            try
            {
                // OnCallResumed is raised only by HandleResumeCall once a ResumeCall event arrives
                // over the pipe.
                var trackedCall = callTracker.FindByGuid(callId);
                if (trackedCall == null)
                {
                    logger.LogWarning("SendResumeCallRequest() call {CallId} not tracked", callId);
                    return;
                }

                SendWebexResumeCallCommand(trackedCall.NativeId);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to send resume call command to Webex");
            }
        }

        public override void SendSetMuteRequest(bool isMute)
        {
            try
            {
                // Mute targets the most recently added tracked call, not a caller-supplied id;
                // with no tracked call nothing is sent and nothing is queued.
                var trackedCall = callTracker.GetLastAddedCall();
                if (trackedCall == null)
                {
                    logger.LogWarning("SendSetMuteRequest() ignored - no active call tracked");
                    return;
                }

                logger.LogInformation("SendSetMuteRequest() callId={CallId}, new state={NewMute}", trackedCall.NativeId, isMute);
                // After the command is sent, the queued message reaches HandleMuteOn or
                // HandleMuteOff through ProcessWebexMessage and raises OnCallMuted or
                // OnCallUnmuted; its callerName InternalCommand appears in the incoming-message
                // log.
                SendWebexMuteCommand(isMute, trackedCall.NativeId);

                // Post a synthetic InternalCommand message directly onto the processor queue
                // so MuteOn/MuteOff is serialized with incoming pipe messages.
                webexMessageProcessor.Post(new WebexMessage
                {
                    messageType = WebexMessageType.CallEvent,
                    callState = isMute ? WebexCallState.MuteOn : WebexCallState.MuteOff,
                    deviceState = WebexDeviceState.DeviceAdded,
                    callId = trackedCall.NativeId,
                    deviceSerialNumber = string.Empty,
                    callerName = "InternalCommand",
                    callerNumber = string.Empty,
                    option = new byte[64],
                    value = new byte[64]
                });
            }
            catch (Exception e)
            {
                // Exceptions from the send or the Post are logged and swallowed here as well.
                logger.LogError(e, "Failed to send mute device command to Webex");
            }
        }

        public override bool SetActiveDevice(SoftphoneActiveDeviceInfo dev)
        {
            try
            {
                // Returns true once SendWebexMessage returns without throwing; it does not wait
                // for Webex to confirm the device.
                logger.LogInformation("SetActiveDevice() Webex plugin set new active device {DeviceName}", dev.DeviceName);
                SendOnDeviceAddedCommand(dev);
                return true;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to set active device in Webex");
            }

            // Reached only when logging or sending threw.
            return false;
        }

        private void SendWebexAcceptCallCommand(uint callId)
        {
            // A struct local declared without an initializer must have every field assigned before
            // it is passed on, so each builder below sets all nine fields of WebexMessage.
            WebexMessage message;
            message.messageType = WebexMessageType.CallEvent;
            message.callState = WebexCallState.AcceptCall;
            // Every call command built here carries DeviceAdded as its device state, whatever the
            // current device.
            message.deviceState = WebexDeviceState.DeviceAdded;
            message.callId = callId;
            message.deviceSerialNumber = string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            // option and value are sent as new zero-filled 64-byte arrays in each command.
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void SendWebexTerminateCallCommand(uint callId)
        {
            // Same shape as the accept command, differing only in callState TerminateCall.
            WebexMessage message;
            message.messageType = WebexMessageType.CallEvent;
            message.callState = WebexCallState.TerminateCall;
            message.deviceState = WebexDeviceState.DeviceAdded;
            message.callId = callId;
            message.deviceSerialNumber = string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void SendWebexRejectCallCommand(uint callId)
        {
            // Same shape as the accept command, differing only in callState RejectCall.
            WebexMessage message;
            message.messageType = WebexMessageType.CallEvent;
            message.callState = WebexCallState.RejectCall;
            message.deviceState = WebexDeviceState.DeviceAdded;
            message.callId = callId;
            message.deviceSerialNumber = string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void SendWebexMuteCommand(bool isMute, uint callId)
        {
            WebexMessage message;
            message.messageType = WebexMessageType.CallEvent;
            // MuteOn and MuteOff are the same states HandleWebexCallEvent dispatches on, so the
            // synthetic message in SendSetMuteRequest routes to the mute handlers.
            message.callState = isMute ? WebexCallState.MuteOn : WebexCallState.MuteOff;
            message.deviceState = WebexDeviceState.DeviceAdded;
            message.callId = callId;
            message.deviceSerialNumber = string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void SendWebexHoldCallCommand(uint callId)
        {
            // Same shape as the accept command, differing only in callState HoldCall.
            WebexMessage message;
            message.messageType = WebexMessageType.CallEvent;
            message.callState = WebexCallState.HoldCall;
            message.deviceState = WebexDeviceState.DeviceAdded;
            message.callId = callId;
            message.deviceSerialNumber = string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void SendWebexResumeCallCommand(uint callId)
        {
            // Same shape as the accept command, differing only in callState ResumeCall.
            WebexMessage message;
            message.messageType = WebexMessageType.CallEvent;
            message.callState = WebexCallState.ResumeCall;
            message.deviceState = WebexDeviceState.DeviceAdded;
            message.callId = callId;
            message.deviceSerialNumber = string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void SendOnDeviceAddedCommand(SoftphoneActiveDeviceInfo dev)
        {
            WebexMessage message;
            // Unlike the call commands, this is a DeviceEvent with callState DeviceChanged.
            message.messageType = WebexMessageType.DeviceEvent;
            message.callState = WebexCallState.DeviceChanged;
            message.deviceState = WebexDeviceState.DeviceAdded;
            // No call is involved in a device message, so the call id is 0.
            message.callId = 0;
            // A null device yields an empty serial number here instead of throwing.
            message.deviceSerialNumber = dev?.SerialNumber ?? string.Empty;
            message.callerName = string.Empty;
            message.callerNumber = string.Empty;
            message.option = new byte[64];
            message.value = new byte[64];
            SendWebexMessage(message);
        }

        private void OnWebexEvent(WebexMessage webexMessage)
        {
            // Route through the shared processor so that all state mutations happen
            // on a single serialized executor thread.
            webexMessageProcessor.Post(webexMessage);
        }

        /// <summary>
        /// Runs as the processor's callback for every posted message, whether it came from the pipe
        /// or from SendSetMuteRequest.
        /// </summary>
        internal void ProcessWebexMessage(WebexMessage webexMessage)
        {
            // Fix UTF-8-as-UTF-16 encoding from native code.
            webexMessage.deviceSerialNumber = PipeStringEncoding.FixUtf8AsUtf16(webexMessage.deviceSerialNumber);
            webexMessage.callerName = PipeStringEncoding.FixUtf8AsUtf16(webexMessage.callerName);
            webexMessage.callerNumber = PipeStringEncoding.FixUtf8AsUtf16(webexMessage.callerNumber);

            // Logged after the string fixes so the log shows the corrected serial number, name and
            // number.
            LogIncomingMessage(webexMessage);

            try
            {
                switch (webexMessage.messageType)
                {
                    case WebexMessageType.CallEvent:
                        HandleWebexCallEvent(webexMessage);
                        break;
                    case WebexMessageType.DeviceEvent:
                        HandleWebexDeviceEvent(webexMessage);
                        break;
                    // Message types other than CallEvent and DeviceEvent are dropped after being
                    // logged.
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // A handler exception is logged and stops here, so it does not propagate into the
                // processor.
                logger.LogError(e, "Failed to handle Webex event");
            }
        }

        private void HandleWebexDeviceEvent(WebexMessage webexMessage)
        {
            // Only SetActiveDevice is acted on; DeviceAdded and every other device state from
            // Webex is ignored.
            switch (webexMessage.deviceState)
            {
                case WebexDeviceState.SetActiveDevice:
                    HandleSetActiveDevice(webexMessage);
                    break;
                default:
                    break;
            }
        }

        private void HandleSetActiveDevice(WebexMessage webexMessage)
        {
            var deviceId = webexMessage.deviceSerialNumber;
            // For this event the callerName field carries the device name, and deviceSerialNumber
            // the device id.
            var deviceName = webexMessage.callerName;

            OnDeviceSelected(new SoftphoneSelectedDevice
            {
                DeviceName = deviceName,
                SerialNumber = deviceId
            });
        }

        private void HandleWebexCallEvent(WebexMessage webexMessage)
        {
            switch (webexMessage.callState)
            {
                case WebexCallState.IncomingCall:
                    HandleIncomingCall(webexMessage);
                    break;
                case WebexCallState.OutgoingCall:
                    HandleOutgoingCall(webexMessage);
                    break;
                case WebexCallState.RejectCall:
                    HandleRejectCall(webexMessage);
                    break;
                case WebexCallState.TerminateCall:
                    HandleTerminateCall(webexMessage);
                    break;
                case WebexCallState.AnsweredCall:
                    HandleAnsweredCall(webexMessage);
                    break;
                case WebexCallState.MuteOn:
                    HandleMuteOn(webexMessage);
                    break;
                case WebexCallState.MuteOff:
                    HandleMuteOff(webexMessage);
                    break;
                case WebexCallState.HoldCall:
                    HandleHoldCall(webexMessage);
                    break;
                case WebexCallState.ResumeCall:
                    HandleResumeCall(webexMessage);
                    break;
                // These events are ignored.
                case WebexCallState.CallEnded:
                case WebexCallState.DTMFKey:
                default:
                    break;
            }
        }

        private void HandleIncomingCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            // RegisterCall gives the native id an application Guid, which the base-class event and
            // later Send*Request calls use to refer to this call.
            var trackedCall = callTracker.RegisterCall(callId);
            OnIncomingCallRinging(trackedCall.CallGuid);
        }

        private void HandleOutgoingCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            // Outgoing calls are registered the same way as incoming ones; only the raised event
            // differs.
            var trackedCall = callTracker.RegisterCall(callId);
            OnOutgoingCallStarted(trackedCall.CallGuid);
        }

        private void HandleRejectCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            var removedCall = callTracker.RemoveCall(callId);

            // When the tracker is empty afterwards only OnAllCallsEnded fires, even for the call
            // just removed; OnCallEnded fires only while other calls remain. Example: with calls 7
            // and 9 tracked, rejecting 7 raises OnCallEnded for its Guid, then rejecting 9 raises
            // only OnAllCallsEnded.
            if (callTracker.Count == 0)
            {
                OnAllCallsEnded();
            }
            else if (removedCall != null)
            {
                OnCallEnded(removedCall.CallGuid);
            }
        }

        private void HandleTerminateCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            var removedCall = callTracker.RemoveCall(callId);

            // Same rule as HandleRejectCall: an empty tracker raises only OnAllCallsEnded, and an
            // untracked id while other calls are active raises nothing.
            if (callTracker.Count == 0)
            {
                OnAllCallsEnded();
            }
            else if (removedCall != null)
            {
                OnCallEnded(removedCall.CallGuid);
            }
        }

        private void HandleAnsweredCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            // An answered call never seen as incoming or outgoing is registered here first, so
            // OnCallAccepted always receives a Guid.
            var trackedCall = callTracker.FindByNativeId(callId);
            if (trackedCall == null)
            {
                trackedCall = callTracker.RegisterCall(callId);
            }

            OnCallAccepted(trackedCall.CallGuid);
        }

        private void HandleMuteOn(WebexMessage webexMessage)
        {
            // Resolve the target via the most recently tracked call.
            var trackedCall = callTracker.GetLastAddedCall();
            // The message's own callId is not used; the lookup only checks that some call is
            // tracked and supplies the id for the log, since OnCallMuted takes no call Guid.
            if (trackedCall == null)
            {
                logger.LogWarning("HandleMuteOn() ignored - no active call in progress");
                return;
            }

            logger.LogInformation("HandleMuteOn() callId={CallId}", trackedCall.NativeId);
            OnCallMuted();
        }

        private void HandleMuteOff(WebexMessage webexMessage)
        {
            // Mirrors HandleMuteOn: the last added call only gates the event and supplies the
            // logged id.
            var trackedCall = callTracker.GetLastAddedCall();
            if (trackedCall == null)
            {
                logger.LogWarning("HandleMuteOff() ignored - no active call in progress");
                return;
            }

            logger.LogInformation("HandleMuteOff() callId={CallId}", trackedCall.NativeId);
            OnCallUnmuted();
        }

        private void HandleHoldCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            // Hold events for ids the tracker does not know are logged and dropped without raising
            // OnCallHeld.
            var trackedCall = callTracker.FindByNativeId(callId);
            if (trackedCall == null)
            {
                logger.LogWarning("Hold event received but call {CallId} is not tracked", callId);
                return;
            }

            OnCallHeld(trackedCall.CallGuid);
        }

        private void HandleResumeCall(WebexMessage webexMessage)
        {
            var callId = webexMessage.callId;
            // Resume events for unknown ids are logged and dropped the same way, without raising
            // OnCallResumed.
            var trackedCall = callTracker.FindByNativeId(callId);
            if (trackedCall == null)
            {
                logger.LogWarning("Resume event received but call {CallId} is not tracked", callId);
                return;
            }

            OnCallResumed(trackedCall.CallGuid);
        }

        private void LogIncomingMessage(WebexMessage message)
        {
            // Structured placeholders keep each message field as a separate log property; the
            // arrow tag marks the direction from Webex to the application.
            logger.LogInformation("[Webex --> App] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | Device: {DeviceSerialNumber} | Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.messageType, message.callState, message.deviceState, message.deviceSerialNumber, message.callerName, message.callerNumber, message.callId);
        }

        private void LogOutgoingMessage(WebexMessage message)
        {
            // Same layout as the incoming log with the arrow reversed, so both directions can be
            // read side by side in one log.
            logger.LogInformation("[App --> Webex] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | Device: {DeviceSerialNumber} | Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.messageType, message.callState, message.deviceState, message.deviceSerialNumber, message.callerName, message.callerNumber, message.callId);
        }

        private void SendWebexMessage(WebexMessage message)
        {
            // Every outgoing command passes through here, so each one is logged before it is
            // written to the pipe, and the log entry exists even if Send throws.
            LogOutgoingMessage(message);
            webexPipeServer.Send(message);
        }
    }
}
