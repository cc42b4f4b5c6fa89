/*
 * Connects the softphone base class to Avaya Workplace through a pipe client that carries
 * NUL-terminated JSON. The constructor hooks the pipe's connect and message events. Initialize
 * starts the pipe, and each connect sends a register request; its response marks the plugin
 * registered. Outgoing commands resolve the base class's call Guid to Avaya's string call ID
 * through the call tracker, then serialize a request with a timestamp transaction ID. Incoming
 * JSON is routed by which response member is set, and call states end in HandleCallStateChange,
 * which updates the tracker and raises the base callbacks. Dispose runs once, stopping and
 * unhooking the pipe.
 */
using CallControl.Plugin.AvayaWorkplace;
using CallControl.Softphones;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CallControl.Plugin.AvayaWorkplace
{
    public class AvayaWorkplacePlugin : BaseSoftphonePlugin, IDisposable
    {
        /// <summary>
        /// Sent as the application ID in every register request.
        /// </summary>
        private const string ApplicationId = "Norsafen";

        private readonly ILogger<AvayaWorkplacePlugin> logger;
        private readonly IAvayaWorkplacePipeClient avayaPipeClient;
        /// <summary>
        /// Maps Avaya's native string call IDs to the Guids the base class and callers use. Entries
        /// are added on alerting or established states and removed on ended; the tracker is also
        /// cleared in Stop.
        /// </summary>
        private readonly IPluginCallTracker<string> callTracker;

        /// <summary>
        /// Set by a register response. Cleared on pipe disconnect and in Stop, where it decides
        /// whether an unregister is sent.
        /// </summary>
        private bool isRegistered = false;
        private bool isStarted = false;
        /// <summary>
        /// An int rather than a bool so Interlocked.CompareExchange can flip it from 0 to 1 exactly
        /// once in Dispose.
        /// </summary>
        private int disposed;

        public AvayaWorkplacePlugin(ILoggerFactory loggerFactory, Guid pluginGuid, PluginId pluginId, string pluginName, IAvayaIpcFactory avayaIpcFactory)
            : base(pluginGuid, pluginId, pluginName)
        {
            logger = loggerFactory.CreateLogger<AvayaWorkplacePlugin>();
            avayaPipeClient = avayaIpcFactory.CreateAvayaWorkplacePipeClient(loggerFactory);
            callTracker = new PluginCallTracker<string>(loggerFactory.CreateLogger<PluginCallTracker<string>>());

            // Attached before Initialize calls Start. OnPipeConnected drives registration, and
            // OnMessageReceived feeds all call-state handling.
            avayaPipeClient.OnPipeConnected += OnPipeConnected;
            avayaPipeClient.OnMessageReceived += OnMessageReceived;

            logger.LogInformation("AvayaWorkplacePlugin created.");
        }

        public override string PluginVersion => "1.0.0";

        /// <summary>
        /// Calling it again after a successful start only logs and returns true. On failure the
        /// exception is logged and false is returned instead of thrown.
        /// </summary>
        public override bool Initialize()
        {
            if (isStarted)
            {
                logger.LogWarning("AvayaWorkplacePlugin already initialized.");
                return true;
            }

            logger.LogInformation("Initializing AvayaWorkplacePlugin...");

            try
            {
                avayaPipeClient.Start();
                // Set only after Start returns, so a throwing Start leaves isStarted false: Stop
                // stays a no-op, and a later Initialize tries again.
                isStarted = true;
                OnActiveDeviceRequested();
                logger.LogInformation("AvayaWorkplacePlugin initialized successfully.");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize AvayaWorkplacePlugin.");
                return false;
            }
        }

        private void Stop()
        {
            if (!isStarted)
            {
                logger.LogDebug("AvayaWorkplacePlugin not started, nothing to stop.");
                return;
            }

            logger.LogInformation("Stopping AvayaWorkplacePlugin...");

            try
            {
                if (isRegistered)
                {
                    // The unregister goes out over the pipe, so it must come before
                    // avayaPipeClient.Stop below.
                    SendUnregisterRequest();
                }

                avayaPipeClient.Stop();
                isStarted = false;
                isRegistered = false;
                // Clearing means Guids handed out before the stop no longer resolve, and commands
                // for them log "not found".
                callTracker.Clear();

                logger.LogInformation("AvayaWorkplacePlugin stopped successfully.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error stopping AvayaWorkplacePlugin.");
            }
        }

        /// <summary>
        /// Only logs and reports success; the device is not stored or used.
        /// </summary>
        public override bool SetActiveDevice(SoftphoneActiveDeviceInfo dev)
        {
            logger.LogInformation("SetActiveDevice() Avaya Workplace plugin set new active device {DeviceName}", dev.DeviceName);
            return true;
        }

        public override void ResetActiveDevice()
        {
            logger.LogInformation("ResetActiveDevice() Avaya Workplace plugin reset active device");
            // Re-raises the base class's active-device request, just as Initialize does after
            // starting.
            OnActiveDeviceRequested();
        }

        public override void SendSetMuteRequest(bool isMute)
        {
            // Unlike SetMute, this targets the most recently added tracked call rather than a
            // given Guid.
            TrackedCall<string>? lastCall = callTracker.GetLastAddedCall();
            if (lastCall is null)
            {
                logger.LogWarning("Cannot send mute request, no eligible in-progress call ID found.");
                return;
            }

            // Muted is sent as a lowercase string: true.ToString() gives "True", which becomes
            // "true".
            MuteRequest request = new()
            {
                Data = new MuteRequestData()
                {
                    CallId = lastCall.NativeId,
                    Muted = isMute.ToString().ToLower(),
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.MuteRequest.v1");

            // The base is told the new mute state right after sending, without waiting for Avaya's
            // MuteEvent. When that event arrives it goes through HandleCallUpdatedEvent, so the
            // base can be notified again.
            if (isMute)
                OnCallMuted();
            else
                OnCallUnmuted();
        }

        /// <summary>
        /// An unknown Guid is logged and nothing is sent; the same lookup-or-return pattern is used
        /// by every Guid-based command below.
        /// </summary>
        public override void SendAnswerCallRequest(Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot answer call: Call ID {CallId} not found.", callId);
                return;
            }

            logger.LogInformation("Answering call: Guid {CallGuid}, Avaya ID {AvayaCallId}", callId, call.NativeId);

            AcceptRequest request = new()
            {
                Data = new AcceptRequestData()
                {
                    CallId = call.NativeId,
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.AcceptRequest.v1");
        }

        public override void SendEndCallRequest(Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot terminate call: Call ID {CallId} not found.", callId);
                return;
            }

            // Ending and rejecting a call both send the same TerminateRequest.
            TerminateCall(call.NativeId);
        }

        public override void SendHoldCallRequest(Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot hold call: Call ID {CallId} not found.", callId);
                return;
            }

            logger.LogInformation("Holding call: Guid {CallGuid}, Avaya ID {AvayaCallId}", callId, call.NativeId);

            // Hold and resume share HoldRequest and differ only in Held: bool.TrueString "True" is
            // lowercased to "true" here, and "false" is sent on resume.
            HoldRequest request = new()
            {
                Data = new HoldRequestData()
                {
                    CallId = call.NativeId,
                    Held = bool.TrueString.ToLower(),
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.HoldRequest.v1");
        }

        public override void SendFlashRequest(Guid callId)
        {
            // Deliberately a no-op; nothing is sent to Avaya.
            logger.LogDebug("SendFlashRequest() not supported by AvayaWorkplace, handled by CallManager.");
        }
        public override void SendRejectCallRequest(Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot reject call: Call ID {CallId} not found.", callId);
                return;
            }

            TerminateCall(call.NativeId);
        }

        public override void SendResumeCallRequest(Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot resume call: Call ID {CallId} not found.", callId);
                return;
            }

            logger.LogInformation("Resuming call: Guid {CallGuid}, Avaya ID {AvayaCallId}", callId, call.NativeId);

            HoldRequest request = new()
            {
                Data = new HoldRequestData()
                {
                    CallId = call.NativeId,
                    Held = bool.FalseString.ToLower(),
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.HoldRequest.v1");
        }

        /// <summary>
        /// Nothing is added to the tracker here. The call gets a Guid only when a message for its
        /// Avaya ID reaches the alerting or established branch of HandleCallStateChange.
        /// </summary>
        public void MakeCall(string phoneNumber)
        {
            logger.LogInformation("Making call to {PhoneNumber}", phoneNumber);

            CreateCallRequest request = new()
            {
                Data = new CreateCallRequestData()
                {
                    RemotePartyNumber = phoneNumber,
                    Video = false,
                    Subject = string.Empty,
                    ConferencePasscode = string.Empty,
                    LineAppearanceOwner = string.Empty,
                    LineAppearanceId = 0,
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.CreateRequest.v1");
        }

        /// <summary>
        /// Unlike SendSetMuteRequest, this targets a specific Guid and does not raise OnCallMuted
        /// or OnCallUnmuted itself.
        /// </summary>
        public void SetMute(bool muted, Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot set mute: Call ID {CallId} not found.", callId);
                return;
            }

            logger.LogInformation("Setting mute to {Muted} for call: Guid {CallGuid}, Avaya ID {AvayaCallId}", muted, callId, call.NativeId);

            MuteRequest request = new()
            {
                Data = new MuteRequestData()
                {
                    CallId = call.NativeId,
                    Muted = muted.ToString().ToLower(),
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.MuteRequest.v1");
        }

        public void SendDTMF(string dtmfTone, Guid callId)
        {
            var call = callTracker.FindByGuid(callId);
            if (call is null)
            {
                logger.LogWarning("Cannot send DTMF: Call ID {CallId} not found.", callId);
                return;
            }

            logger.LogInformation("Sending DTMF '{DtmfTone}' for call: Guid {CallGuid}, Avaya ID {AvayaCallId}", dtmfTone, callId, call.NativeId);

            // The tone string is forwarded exactly as given, with no validation.
            DTMFRequest request = new()
            {
                Data = new DTMFRequestData()
                {
                    DtmfString = dtmfTone,
                    CallId = call.NativeId,
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.DTMFRequest.v1");
        }

        /// <summary>
        /// Registration is redone on every connect. A disconnect clears only the registration flag
        /// and reports (false, false); tracked calls are kept.
        /// </summary>
        private void OnPipeConnected(bool isConnected)
        {
            logger.LogInformation("Pipe connection status changed: {IsConnected}", isConnected);

            if (isConnected)
            {
                SendRegisterRequest();
            }
            else
            {
                isRegistered = false;
                OnStatusChanged(false, false);
            }
        }

        /// <summary>
        /// Only the first non-null member is handled, in this order. For example, a message
        /// carrying both RegisterResponse and Error is treated as a registration only.
        /// </summary>
        private void OnMessageReceived(string jsonMessage)
        {
            try
            {
                AvayaResponse? response = JsonSerializer.Deserialize<AvayaResponse>(jsonMessage);
                if (response == null)
                {
                    logger.LogWarning("Failed to deserialize Avaya response.");
                    return;
                }

                if (response.RegisterResponse != null)
                {
                    HandleRegisterResponse();
                }
                else if (response.Error != null)
                {
                    HandleError(response.Error);
                }
                else if (response.UpdatedEvent != null)
                {
                    HandleCallUpdatedEvent(response.UpdatedEvent);
                }
                else if (response.Call != null)
                {
                    HandleCallInfo(response.Call);
                }
                else if (response.AcceptedEvent != null)
                {
                    // Accepted, hold and mute events share the updated-event path. Only plain Call
                    // info is handled separately, because it also carries the remote party.
                    HandleCallUpdatedEvent(response.AcceptedEvent);
                }
                else if (response.HoldEvent != null)
                {
                    HandleCallUpdatedEvent(response.HoldEvent);
                }
                else if (response.MuteEvent != null)
                {
                    HandleCallUpdatedEvent(response.MuteEvent);
                }
                else
                {
                    logger.LogWarning("Unknown message type received from Avaya.");
                }
            }
            catch (JsonException ex)
            {
                logger.LogError(ex, "Error parsing JSON message from Avaya: {Message}", jsonMessage);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error handling message from Avaya.");
            }
        }

        private void HandleRegisterResponse()
        {
            isRegistered = true;
            logger.LogInformation("Successfully registered with Avaya Workplace.");
            OnStatusChanged(true, true);
        }

        private void HandleError(ErrorResponse error)
        {
            logger.LogError("Avaya error: Code={ErrorCode}, Description={ErrorDescription}", error.ErrorCode, error.ErrorDescription);
        }

        /// <summary>
        /// Converts a call-update payload into one or two passes through HandleCallStateChange,
        /// using the tracker to tell new calls from known ones.
        /// </summary>
        private void HandleCallUpdatedEvent(CallUpdatedEvent updatedEvent)
        {
            if (string.IsNullOrEmpty(updatedEvent.Call.CallId))
            {
                logger.LogWarning("Received call updated event without valid call ID.");
                return;
            }

            logger.LogInformation("Call updated: CallId={CallId}, State={State}, Muted={Muted}", updatedEvent.Call.CallId, updatedEvent.Call.CallState, updatedEvent.Call.Muted);

            string avayaCallId = updatedEvent.Call.CallId;
            TrackedCall<string>? trackedCall = callTracker.FindByNativeId(avayaCallId);
            // Any Muted value that bool.TryParse rejects counts as unmuted. For example, "TRUE"
            // gives true, while "yes" or null gives false.
            bool isMuted = bool.TryParse(updatedEvent.Call.Muted, out bool muted) && muted;
            // Computed once, before the first pass. The second pass reuses it, but only its muted
            // and unmuted branches can run, and they ignore it.
            bool isNewCall = trackedCall is null;

            HandleCallStateChange(avayaCallId, updatedEvent.Call.CallState, isMuted, isNewCall);

            // An established update also gets a second pass as muted or unmuted, and the event's
            // CallState is overwritten to do it. For example, "Established" with Muted "true"
            // first gives OnCallAccepted plus OnCallMuted; the rewritten "muted" pass then raises
            // OnCallMuted again.
            if (!string.IsNullOrEmpty(updatedEvent.Call.CallState) && updatedEvent.Call.CallState.Equals("established", StringComparison.OrdinalIgnoreCase))
            {
                updatedEvent.Call.CallState = isMuted ? "muted" : "unmuted";
                HandleCallStateChange(avayaCallId, updatedEvent.Call.CallState, isMuted, isNewCall);
            }
        }

        /// <summary>
        /// Handles a full call record, resolving whether Avaya's call ID is already tracked before
        /// passing state and mute flag on.
        /// </summary>
        private void HandleCallInfo(AvayaCallInfo callInfo)
        {
            if (string.IsNullOrEmpty(callInfo.CallId))
            {
                logger.LogWarning("Received call info without valid call ID.");
                return;
            }

            logger.LogInformation("Call info: CallId={CallId}, State={State}, RemoteParty={RemotePartyName}/{RemotePartyNumber}", callInfo.CallId, callInfo.CallState, callInfo.RemotePartyName, callInfo.RemotePartyNumber);

            TrackedCall<string>? trackedCall = callTracker.FindByNativeId(callInfo.CallId);
            bool isNewCall = trackedCall is null;

            HandleCallStateChange(
                callInfo.CallId,
                callInfo.CallState,
                bool.TryParse(callInfo.Muted, out bool muted) && muted,
                isNewCall,
                callInfo.RemotePartyName,
                callInfo.RemotePartyNumber
            );
        }

        /// <summary>
        /// Matching is case-insensitive through ToLowerInvariant. A null or empty state returns
        /// silently without touching the tracker.
        /// </summary>
        private void HandleCallStateChange(string avayaCallId, string? state, bool muted, bool isNewCall,
            string? remoteName = null, string? remoteNumber = null)
        {
            if (string.IsNullOrEmpty(state))
                return;

            switch (state.ToLowerInvariant())
            {
                case "alerting":
                    // Only the first alerting report for an Avaya ID registers a call and rings;
                    // repeated alerting for a tracked ID is ignored.
                    if (isNewCall)
                    {
                        TrackedCall<string> call = callTracker.RegisterCall(avayaCallId);
                        logger.LogInformation("Incoming call: Guid {CallGuid}, Avaya ID {AvayaCallId}", call.CallGuid, avayaCallId);
                        OnIncomingCallRinging(call.CallGuid);
                    }
                    break;

                case "established":
                    TrackedCall<string>? activeCall = callTracker.FindByNativeId(avayaCallId);
                    // Registers the call if it is missing, for example one first seen already
                    // connected, so this branch always has a Guid. OnCallAccepted fires on every
                    // established report, including repeats.
                    if (activeCall is null)
                    {
                        activeCall = callTracker.RegisterCall(avayaCallId);
                    }

                    logger.LogInformation("Call active: Guid {CallGuid}, Avaya ID {AvayaCallId}", activeCall.CallGuid, avayaCallId);
                    OnCallAccepted(activeCall.CallGuid);
                    if (muted)
                    {
                        logger.LogInformation("Call is muted: Guid {CallGuid}, Avaya ID {AvayaCallId}", activeCall.CallGuid, avayaCallId);
                        OnCallMuted();
                    }
                    else
                    {
                        logger.LogInformation("Call is unmuted: Guid {CallGuid}, Avaya ID {AvayaCallId}", activeCall.CallGuid, avayaCallId);
                        OnCallUnmuted();
                    }
                    break;

                case "held":
                    TrackedCall<string>? heldCall = callTracker.FindByNativeId(avayaCallId);
                    // Hold and resume for untracked IDs are logged and dropped, without creating a
                    // Guid.
                    if (heldCall is null)
                    {
                        logger.LogWarning("Hold event received but call {AvayaCallId} is not tracked", avayaCallId);
                        break;
                    }

                    logger.LogInformation("Call held: Guid {CallGuid}, Avaya ID {AvayaCallId}", heldCall.CallGuid, avayaCallId);
                    OnCallHeld(heldCall.CallGuid);
                    break;

                case "resume":
                    TrackedCall<string>? resumedCall = callTracker.FindByNativeId(avayaCallId);
                    if (resumedCall is null)
                    {
                        logger.LogWarning("Resume event received but call {AvayaCallId} is not tracked", avayaCallId);
                        break;
                    }

                    logger.LogInformation("Call resumed: Guid {CallGuid}, Avaya ID {AvayaCallId}", resumedCall.CallGuid, avayaCallId);
                    OnCallResumed(resumedCall.CallGuid);
                    break;

                // Mute changes need no tracked call, because these base callbacks take no Guid.
                case "muted":
                    logger.LogInformation("Call muted: Avaya ID {AvayaCallId}", avayaCallId);
                    OnCallMuted();
                    break;

                case "unmuted":
                    logger.LogInformation("Call unmuted: Avaya ID {AvayaCallId}", avayaCallId);
                    OnCallUnmuted();
                    break;

                case "ended":
                    TrackedCall<string>? endedCall = callTracker.FindByNativeId(avayaCallId);
                    // An untracked ID is ignored. For a tracked call, the base is notified while
                    // the call can still be found, and the entry is removed only afterwards.
                    if (endedCall is not null)
                    {
                        logger.LogInformation("Call terminated: Guid {CallGuid}, Avaya ID {AvayaCallId}", endedCall.CallGuid, avayaCallId);
                        OnCallEnded(endedCall.CallGuid);
                        callTracker.RemoveCall(avayaCallId);
                    }
                    break;

                default:
                    // Any other state string is logged and ignored.
                    logger.LogWarning("Unknown call state: {State}", state);
                    break;
            }
        }

        private void SendRegisterRequest()
        {
            logger.LogInformation("Sending register request to Avaya Workplace...");

            RegisterRequest request = new()
            {
                Data = new RegisterRequestData()
                {
                    ApplicationId = ApplicationId,
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.RegisterRequest.v1");
        }

        private void SendUnregisterRequest()
        {
            logger.LogInformation("Sending unregister request to Avaya Workplace...");

            UnregisterRequest request = new()
            {
                Data = new UnregisterRequestData()
                {
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.UnregisterRequest.v1");
        }

        private void TerminateCall(string avayaCallId)
        {
            logger.LogInformation("Terminating call: Avaya ID {AvayaCallId}", avayaCallId);

            TerminateRequest request = new()
            {
                Data = new TerminateRequestData()
                {
                    CallId = avayaCallId,
                    TransactionId = GenerateTransactionId()
                }
            };

            SendRequest(request, "vnd.avaya.clientresources.call.TerminateRequest.v1");
        }

        /// <summary>
        /// Serializes the request and appends a NUL character as the message terminator.
        /// messageType is used only in the error log. Failures are logged and not rethrown, so
        /// callers such as Stop continue.
        /// </summary>
        private void SendRequest<T>(T request, string messageType)
        {
            try
            {
                string jsonMessage = JsonSerializer.Serialize(request);
                avayaPipeClient.SendMessage(jsonMessage + "\0");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error sending {MessageType} request to Avaya.", messageType);
            }
        }

        private static string GenerateTransactionId()
        {
            // The transaction ID is the current UTC time in Unix milliseconds as a decimal string,
            // so requests built within the same millisecond get the same ID.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        }

        public override void Dispose()
        {
            // The CompareExchange lets only the first caller, even among concurrent ones, run the
            // teardown. Stop runs before unhooking, so an unregister can still be sent while the
            // pipe client is live.
            if (Interlocked.CompareExchange(ref disposed, 1, 0) == 0)
            {
                Stop();

                avayaPipeClient.OnPipeConnected -= OnPipeConnected;
                avayaPipeClient.OnMessageReceived -= OnMessageReceived;
                avayaPipeClient.Dispose();

                logger.LogInformation("AvayaWorkplacePlugin disposed.");
            }
        }
    }
}
