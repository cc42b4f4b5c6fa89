/*
 * Bridges one Bluetooth headset to the Windows VoIP call UI: it mirrors a requested call state
 * into up to two system calls, and turns the system's answer, end, hold, reject and resume
 * requests back into SDK events for the caller. The constructor gets the call coordinator and
 * starts an asynchronous subscription that watches the device's connection status and the mute
 * state of its audio capture endpoint. It raises ConnectSuccess when that subscription finishes.
 * Calls sit in a primary and a secondary slot, each with its own state. SetCallState, the system
 * request handlers, the mute callback and Dispose share these slots under one lock. The static
 * helpers resolve a connected device by name or address before an instance is created.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Calls;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media.Devices;

namespace CallControlSDK
{
    public class WinVoipCallControl : IDisposable
    {
        /// <summary>
        /// Result of matching a call object against the two slot fields; Unknown means the call is
        /// in neither slot.
        /// </summary>
        private enum CallSlot { Unknown, Primary, Secondary }

        static string callServiceName = "Northwind Call Control Service";
        /// <summary>
        /// RFCOMM service id that the device must report, on an uncached lookup, for
        /// DeviceSupportsHfpAsync to return its address.
        /// </summary>
        private static readonly Guid HfpServiceUuid = Guid.Parse("0000111e-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// GATT service id; if an LE lookup finds it on the device, DeviceSupportsHfpAsync returns
        /// null.
        /// </summary>
        private static readonly Guid ReplicantGattServiceUuid = Guid.Parse("23c1b9c0-4e04-4a93-91c3-b85e32a5f7b7");
        private SoftphoneEventHandlerDelegate eventHandler;
        /// <summary>
        /// Passed back as the second argument of every eventHandler call, so the receiver can tell
        /// which instance raised the event.
        /// </summary>
        private UInt32 handleId;
        private VoipCallCoordinator coordinator;
        private BluetoothDevice? trackedDevice;
        private NAudio.CoreAudioApi.MMDevice? audioMmDevice;
        /// <summary>
        /// Last mute value reported or set. It starts as null, so the first endpoint notification
        /// always raises an event, whichever way it points.
        /// </summary>
        private bool? lastReportedMuteState;

        /// <summary>
        /// Compares the call against primaryCall first, then secondaryCall. The result depends on
        /// the current slot contents, so a call moved by promotion or a swap is identified by its
        /// new slot.
        /// </summary>
        private CallSlot IdentifyCall(VoipPhoneCall sender)
        {
            if (sender == primaryCall) return CallSlot.Primary;
            if (sender == secondaryCall) return CallSlot.Secondary;
            return CallSlot.Unknown;
        }

        /// <summary>
        /// Writes the state into the slot that holds the call. It returns false and stores nothing
        /// for an untracked call, so a late event on a call that was already cleaned up cannot
        /// overwrite the state of a newer call.
        /// </summary>
        private bool SetCallStateForSender(VoipPhoneCall sender, CallState state)
        {
            var slot = IdentifyCall(sender);
            if (slot == CallSlot.Unknown)
            {
                // Caller should have already performed this check
                CallControl.LogError($"WinVoipCallControl: Ignoring state change for unrecognised call '{sender.ContactName}'");
                return false;
            }

            CallControl.LogDebug($"WinVoipCallControl: {slot} call '{sender.ContactName}' state to {state}");
            if (slot == CallSlot.Primary) primaryCallState = state; else secondaryCallState = state;
            return true;
        }

        /// <summary>
        /// The primary slot is filled first. Several SetCallState branches and the promotion in
        /// CleanupCall work to keep a secondary call only when a primary call also exists.
        /// </summary>
        private VoipPhoneCall? primaryCall;
        private CallState primaryCallState = CallState.Idle;
        private VoipPhoneCall? secondaryCall;
        private CallState secondaryCallState = CallState.Idle;
        /// <summary>
        /// Set when one call ends while the other is held. OnResumeRequested reads it once and
        /// clears it, and turns a resume that arrives within one second back into a hold.
        /// </summary>
        private DateTime? pendingResumeAsHoldTime = null;
        /// <summary>
        /// Guards the slot fields, their states, pendingResumeAsHoldTime and lastReportedMuteState.
        /// Most handlers release it before invoking eventHandler.
        /// </summary>
        private readonly object syncLock = new object();

        /// <summary>
        /// The object is usable as soon as this returns, but the device subscription is still
        /// running then. Until ConnectSuccess arrives, trackedDevice can be null and GetDeviceId
        /// returns null.
        /// </summary>
        public WinVoipCallControl(SoftphoneEventHandlerDelegate eventHandler, UInt32 handleId, UInt64 bluetoothAddress)
        {
            CallControl.LogInfo($"WinVoipCallControl: Constructor called with handleId {handleId}.");

            this.eventHandler = eventHandler;
            this.handleId = handleId;

            try
            {
                // If this throws, coordinator stays null and SetCallState returns false for every
                // state; the device subscription still runs.
                coordinator = VoipCallCoordinator.GetDefault();
            }
            catch (Exception ex)
            {
                CallControl.LogError("WinVoipCallControl: Could not initialize VoipCallCoordinator. " + ex.Message);
            }
            // Not awaited. Its exceptions are caught inside, and it always ends by sending
            // ConnectSuccess.
            _ = SubscribeToDeviceAsync(bluetoothAddress);
        }

        /*****************************************
         * Connection lifecycle
         *****************************************/

        private async Task SubscribeToDeviceAsync(UInt64 bluetoothAddress)
        {
            try
            {
                // Returns null when no device matches the address; the else branch below logs that
                // case.
                trackedDevice = await BluetoothDevice.FromBluetoothAddressAsync(bluetoothAddress);
                if (trackedDevice != null)
                {
                    trackedDevice.ConnectionStatusChanged += OnDeviceConnectionStatusChanged;
                    CallControl.LogDebug($"WinVoipCallControl: Subscribed to connection status for '{trackedDevice.Name}'");
                    // Mute tracking is attempted only after a device was found. A failure there is
                    // logged inside and does not stop ConnectSuccess.
                    await SubscribeToAudioMuteAsync(trackedDevice);
                }
                else
                {
                    CallControl.LogError($"WinVoipCallControl: Could not open device for address {bluetoothAddress:X12} to subscribe to connection events");
                }
            }
            catch (Exception ex)
            {
                CallControl.LogError("WinVoipCallControl: Failed to subscribe to device connection events: " + ex.Message);
            }
            finally
            {
                // Always fires, even on failure
                CallControl.LogInfo("WinVoipCallControl: Subscription phase complete, sending ConnectSuccess");
                // Sent even if no device was found or subscription threw, so the caller never
                // waits forever. A missing device then simply produces no Disconnect or mute
                // events.
                eventHandler?.Invoke(SdkEvent.ConnectSuccess, handleId);
            }
        }

        private async Task SubscribeToAudioMuteAsync(BluetoothDevice btDevice)
        {
            try
            {
                // Resolve the Bluetooth device container ID via DeviceInformation
                var btAddressString = btDevice.BluetoothAddress.ToString("X12");
                // btAddressString is 12 uppercase, zero-padded hex digits, e.g. address
                // 0x1A2B3C4D5E6F gives "1A2B3C4D5E6F". The empty selector lists every device of
                // kind Device with the two properties requested.
                var allDevices = await DeviceInformation.FindAllAsync(
                    "",
                    ["System.Devices.ContainerId", "System.Devices.DeviceInstanceId"],
                    DeviceInformationKind.Device);

                // The container id links the Bluetooth device node to the audio endpoints that the
                // same physical headset exposes.
                Guid? containerId = null;
                foreach (var device in allDevices)
                {
                    // Accepts both classic and LE instance ids that contain the address, compared
                    // without case. The first matching entry that also carries a Guid container id
                    // wins.
                    if (device.Properties.TryGetValue("System.Devices.DeviceInstanceId", out var instanceObj)
                        && instanceObj is string instanceValue
                        && (instanceValue.IndexOf("BTHENUM\\DEV_" + btAddressString, StringComparison.OrdinalIgnoreCase) >= 0
                            || instanceValue.IndexOf("BTHLE\\DEV_" + btAddressString, StringComparison.OrdinalIgnoreCase) >= 0)
                        && device.Properties.TryGetValue("System.Devices.ContainerId", out var containerObj)
                        && containerObj is Guid guid)
                    {
                        containerId = guid;
                        CallControl.LogDebug($"WinVoipCallControl: Resolved container ID for '{btDevice.Name}' via '{instanceValue}'");
                        break;
                    }
                }

                // Without a container id there is no way to find the headset's capture endpoint,
                // so mute events are never raised for this instance.
                if (containerId == null)
                {
                    CallControl.LogInfo($"WinVoipCallControl: Could not resolve container ID for '{btDevice.Name}' (address {btAddressString}), audio mute tracking unavailable");
                    return;
                }

                // Find the audio capture endpoint sharing the same container
                var audioDevices = await DeviceInformation.FindAllAsync(
                    MediaDevice.GetAudioCaptureSelector(),
                    ["System.Devices.ContainerId"]);

                // Takes the first capture endpoint in the same container; any other endpoints in
                // that container are ignored.
                var audioDevice = audioDevices.FirstOrDefault(d =>
                    d.Properties.TryGetValue("System.Devices.ContainerId", out var cObj)
                    && cObj is Guid g && g == containerId.Value);

                if (audioDevice == null)
                {
                    CallControl.LogInfo($"WinVoipCallControl: No audio capture endpoint found for '{btDevice.Name}', audio mute tracking unavailable");
                    return;
                }

                CallControl.LogDebug($"WinVoipCallControl: Found audio capture endpoint '{audioDevice.Name}' for '{btDevice.Name}'");

                // The WinRT id has to be reduced to the form the NAudio enumerator takes before
                // GetDevice can open the endpoint.
                var mmEndpointId = ExtractMmdevEndpointId(audioDevice.Id);
                var enumerator = new MMDeviceEnumerator();
                audioMmDevice = enumerator.GetDevice(mmEndpointId);
                // This callback fires for volume changes as well as mute changes;
                // OnAudioVolumeNotification filters down to mute transitions.
                audioMmDevice.AudioEndpointVolume.OnVolumeNotification += OnAudioVolumeNotification;
                CallControl.LogDebug($"WinVoipCallControl: Subscribed to mute changes for '{audioDevice.Name}' (initial mute: {audioMmDevice.AudioEndpointVolume.Mute})");
            }
            catch (Exception ex)
            {
                CallControl.LogInfo($"WinVoipCallControl: Could not subscribe to audio mute changes for '{btDevice.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on an audio notification thread. The compare and store happen under the lock so
        /// that SetMuteState and this callback do not race on lastReportedMuteState. The event is
        /// raised after the lock is released.
        /// </summary>
        private void OnAudioVolumeNotification(AudioVolumeNotificationData data)
        {
            lock (syncLock)
            {
                // Drops notifications where mute did not change, such as plain volume moves, and
                // the echo of a value SetMuteState just wrote. Example: last=true, notification
                // Muted=true gives no event; Muted=false gives Unmute.
                if (lastReportedMuteState == data.Muted)
                    return;
                lastReportedMuteState = data.Muted;
            }
            CallControl.LogDebug($"WinVoipCallControl: Audio mute changed to {data.Muted}");
            eventHandler?.Invoke(
                data.Muted ? SdkEvent.Mute : SdkEvent.Unmute,
                handleId);
        }

        /// <summary>
        /// Only the transition to Disconnected is reported. A reconnect raises no event.
        /// </summary>
        private void OnDeviceConnectionStatusChanged(BluetoothDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                CallControl.LogInfo($"WinVoipCallControl: Device '{sender.Name}' disconnected, sending Disconnect event");
                eventHandler?.Invoke(SdkEvent.Disconnect, handleId);
            }
        }

        /*****************************************
         * VoipPhoneCall signal handlers
         *****************************************/

        private void RegisterDeviceControlEvents(VoipPhoneCall call)
        {
            // Hooked up as soon as a call is created, so requests from the system UI or headset on
            // that call reach the handlers below. CleanupCall removes the same set.
            call.AnswerRequested += OnAnswerRequested;
            call.EndRequested += OnEndRequested;
            call.HoldRequested += OnHoldRequested;
            call.RejectRequested += OnRejectRequested;
            call.ResumeRequested += OnResumeRequested;
        }

        private void UnregisterDeviceControlEvents(VoipPhoneCall call)
        {
            call.AnswerRequested -= OnAnswerRequested;
            call.EndRequested -= OnEndRequested;
            call.HoldRequested -= OnHoldRequested;
            call.RejectRequested -= OnRejectRequested;
            call.ResumeRequested -= OnResumeRequested;
        }

        /// <summary>
        /// Ends one tracked call and frees its slot. With notifyEnded=false the system is not told
        /// the call ended; only the handlers and slot are cleared. An untracked call is ignored.
        /// </summary>
        private void CleanupCall(VoipPhoneCall call, bool notifyEnded = true)
        {
            var slot = IdentifyCall(call);
            if (slot == CallSlot.Unknown)
            {
                CallControl.LogError($"WinVoipCallControl: CleanupCall call '{call.ContactName}' not tracked, ignoring");
                return;
            }

            CallControl.LogDebug($"WinVoipCallControl: Cleaning up {slot} call '{call.ContactName}'");
            // Handlers are removed before NotifyCallEnded, so any request the system raises for
            // this call during teardown no longer reaches this object.
            UnregisterDeviceControlEvents(call);
            if (notifyEnded)
            {
                CallControl.LogDebug($"WinVoipCallControl: Notifying OS that {slot} call '{call.ContactName}' has ended");
                // A failure to notify is logged and swallowed, so the slot is still cleared below.
                try { call.NotifyCallEnded(); } catch (Exception ex) { CallControl.LogError($"WinVoipCallControl: Error notifying call ended: {ex.Message}"); }
            }

            // Ending the primary moves the secondary call and its state up, so a lone call always
            // sits in the primary slot. Example: primary Active and secondary Held; end primary,
            // and the result is primary Held and secondary Idle.
            if (slot == CallSlot.Primary)
            {
                primaryCall = null;
                primaryCallState = CallState.Idle;
                if (secondaryCall != null) // Promote secondary call to primary
                {
                    CallControl.LogDebug($"WinVoipCallControl: Promoting secondary call '{secondaryCall.ContactName}' to primary");
                    primaryCall = secondaryCall;
                    primaryCallState = secondaryCallState;
                    secondaryCall = null;
                    secondaryCallState = CallState.Idle;
                }
            }
            else
            {
                secondaryCall = null;
                secondaryCallState = CallState.Idle;
            }

            CallControl.LogDebug($"WinVoipCallControl State: primary={primaryCallState}, secondary={secondaryCallState}");
        }

        /// <summary>
        /// An answer from the system UI. The call is made active with systemAccepted=true, so
        /// NotifyCallAccepted is skipped and only NotifyCallActive is sent. The SDK gets Answer, or
        /// Flash when the other slot is busy.
        /// </summary>
        private void OnAnswerRequested(VoipPhoneCall sender, CallAnswerEventArgs args)
        {
            CallControl.LogDebug($"WinVoipCallControl: OnAnswerRequested for '{sender.ContactName}' ({IdentifyCall(sender)})");
            SdkEvent eventType = SdkEvent.Answer;
            lock (syncLock)
            {
                // The other slot counts as busy when its state is anything but Idle. Example:
                // answering the secondary while the primary is Held gives Flash.
                var internalDeviceNeedsSwitch = new Func<CallSlot, bool>(slot =>
                    (slot == CallSlot.Primary && secondaryCallState != CallState.Idle) ||
                    (slot == CallSlot.Secondary && primaryCallState != CallState.Idle));

                // If there's a simultaneous call, flash to signal vendor to fetch actual state
                if (internalDeviceNeedsSwitch(IdentifyCall(sender)))
                {
                    CallControl.LogDebug($"WinVoipCallControl: Sending flash for call answer with existing calls to signal switch");
                    eventType = SdkEvent.Flash;
                }
                // Updates the slot state before the event goes out, so a SetCallState call made
                // from inside the event handler sees the call as Active.
                NotifyActive(sender, true);
            }
            eventHandler?.Invoke(eventType, handleId);
        }

        /// <summary>
        /// The call is removed and the system told it ended before Reject is raised; a promoted
        /// secondary call keeps its state.
        /// </summary>
        private void OnRejectRequested(VoipPhoneCall sender, CallRejectEventArgs args)
        {
            CallControl.LogDebug($"WinVoipCallControl: OnRejectRequested for '{sender.ContactName}' ({IdentifyCall(sender)})");
            CleanupCall(sender);
            eventHandler?.Invoke(SdkEvent.Reject, handleId);
        }

        /// <summary>
        /// Ending one call while the other is Held also arms pendingResumeAsHoldTime, because the
        /// next resume request on the surviving call may be its end echoing back, not a real
        /// resume.
        /// </summary>
        private void OnEndRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            CallControl.LogDebug($"WinVoipCallControl: OnEndRequested for '{sender.ContactName}' ({IdentifyCall(sender)})");
            lock (syncLock)
            {
                var idx = IdentifyCall(sender);
                // Ending primary while secondary is held
                bool ishold = false;
                // Only a Held partner arms the timer. Example: ending primary with secondary
                // Active sets nothing; ending primary with secondary Held stamps the current UTC
                // time.
                if (idx == CallSlot.Primary && secondaryCallState == CallState.Held)
                {
                    ishold = true;
                }
                // Ending secondary while primary is held
                else if (idx == CallSlot.Secondary && primaryCallState == CallState.Held)
                {
                    ishold = true;
                }

                // If self-induced hold by vendor, possible that this one end will be swallowed and interpreted as setting the call back to held
                if (ishold)
                {
                    pendingResumeAsHoldTime = DateTime.UtcNow;
                }
                // After cleanup, a held secondary has been promoted, so the following resume
                // arrives on what is now the primary call.
                CleanupCall(sender);
            }
            eventHandler?.Invoke(SdkEvent.Terminate, handleId);
        }

        /// <summary>
        /// Both paths mark the call Held with the system. They differ only in whether the SDK
        /// receives a Hold event.
        /// </summary>
        private void OnHoldRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            CallControl.LogDebug($"WinVoipCallControl: OnHoldRequested for '{sender.ContactName}' ({IdentifyCall(sender)})");
            lock (syncLock)
            {
                var idx = IdentifyCall(sender);
                // Hold requested while another call exists: hold this call without notifying the vendor
                var internalDeviceWantsHold = new Func<CallSlot, bool>(slot =>
                    (slot == CallSlot.Primary && secondaryCallState != CallState.Idle) ||
                    (slot == CallSlot.Secondary && primaryCallState != CallState.Idle));

                // With another call present, the hold is treated as a side effect of switching
                // calls and is kept local, so the SDK sees no Hold.
                if (internalDeviceWantsHold(idx))
                {
                    CallControl.LogDebug("WinVoipCallControl: Skip hold event due to simultaneous call, set this call to held and notify OS.");
                    NotifyHeld(sender);
                    return;
                }
                NotifyHeld(sender);
            }
            eventHandler?.Invoke(SdkEvent.Hold, handleId);
        }

        /// <summary>
        /// A resume from the system UI becomes Resume, or Flash when the other slot is busy. It is
        /// turned back into a hold when it closely follows an end while the other call was held.
        /// </summary>
        private void OnResumeRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            CallControl.LogDebug($"WinVoipCallControl: OnResumeRequested for '{sender.ContactName}' ({IdentifyCall(sender)})");
            SdkEvent eventType = SdkEvent.Resume;
            lock (syncLock)
            {
                // Bad timing, device wants to hold self, but we recently got the call end
                if (pendingResumeAsHoldTime.HasValue)
                {
                    // The window is one second inclusive. Example: end at t=0, resume at t=0.8
                    // gives a revert; resume at t=1.5 is handled as a normal resume. The stamp is
                    // cleared in both cases, so it affects only one resume.
                    var didswallowendevent = (DateTime.UtcNow - pendingResumeAsHoldTime.Value).TotalSeconds <= 1;
                    pendingResumeAsHoldTime = null;
                    if (didswallowendevent)
                    {
                        CallControl.LogDebug($"WinVoipCallControl: Reverting resume to hold because of recent end.");
                        // The call is Held here, so NotifyActive goes through and NotifyHeld then
                        // puts it back. The system ends with the call shown as held, the slot
                        // state ends Held, and no SDK event is sent.
                        NotifyActive(sender);
                        NotifyHeld(sender);
                        return;
                    }
                }

                // If there's a simultaneous call, flash to signal vendor to fetch actual state
                var slot = IdentifyCall(sender);
                // Same busy test as in OnAnswerRequested: another slot in any state but Idle turns
                // the event into Flash.
                if ((slot == CallSlot.Primary && secondaryCallState != CallState.Idle) ||
                (slot == CallSlot.Secondary && primaryCallState != CallState.Idle))
                {
                    CallControl.LogDebug($"WinVoipCallControl: Sending flash for call resume with existing calls to signal switch");
                    eventType = SdkEvent.Flash;
                }

                NotifyActive(sender);
            }
            eventHandler?.Invoke(eventType, handleId);
        }

        /*****************************************
         * Internal methods
         *****************************************/

        private void Idle()
        {
            // Called from paths that already hold syncLock and from Disconnect and Destroy, which
            // do not take it.
            if (primaryCall == null && secondaryCall == null)
                return;

            // The secondary call is ended first. Ending the primary first would promote the
            // secondary, which the secondaryCall check would then miss, leaving one call alive.
            if (secondaryCall != null)
                CleanupCall(secondaryCall);
            if (primaryCall != null)
                CleanupCall(primaryCall);
        }

        /// <summary>
        /// Registers the call's handlers but leaves the slot placement and state to the caller.
        /// Returns null, after logging, when the coordinator refuses the call.
        /// </summary>
        private VoipPhoneCall? CreateOutgoingCall()
        {
            try
            {
                // Context, contact name and service name are fixed strings; every outgoing call
                // shows the same labels.
                var call = coordinator.RequestNewOutgoingCall("Context", "Caller", callServiceName, VoipPhoneCallMedia.Audio);
                RegisterDeviceControlEvents(call);
                CallControl.LogDebug("WinVoipCallControl: Created new outgoing call");
                return call;
            }
            catch (Exception ex)
            {
                CallControl.LogError("WinVoipCallControl: Error creating outgoing call: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same contract as CreateOutgoingCall: handlers are attached, the caller fills the slot,
        /// and null is returned on failure.
        /// </summary>
        private VoipPhoneCall? CreateIncomingCall()
        {
            try
            {
                // Fixed contact details, no images or ringtone, audio only, and a 60-second ring
                // timeout on the system side.
                var call = coordinator.RequestNewIncomingCall(
                    "Context",
                    "Caller",
                    "123",
                    null,
                    callServiceName,
                    null,
                    "Incoming Call",
                    null,
                    VoipPhoneCallMedia.Audio,
                    TimeSpan.FromSeconds(60));
                RegisterDeviceControlEvents(call);
                CallControl.LogDebug("WinVoipCallControl: Created new incoming call");
                return call;
            }
            catch (Exception ex)
            {
                CallControl.LogError("WinVoipCallControl: Error creating incoming call: " + ex.Message);
                return null;
            }
        }

        /// <summary>Transition the given tracked call to active. Skips if already active; answers an incoming call first unless systemAccepted is true. Call under <see cref="syncLock"/>.</summary>
        private void NotifyActive(VoipPhoneCall call, bool systemAccepted = false)
        {
            // Any slot other than Primary reads secondaryCallState, including an untracked call.
            // The write-back then does nothing, because SetCallStateForSender rejects untracked
            // calls.
            var slot = IdentifyCall(call);
            var state = slot == CallSlot.Primary ? primaryCallState : secondaryCallState;
            if (state == CallState.Active) return;

            CallControl.LogDebug($"WinVoipCallControl: Notifying OS that {slot} call '{call.ContactName}' is active");
            // An Incoming call must be accepted before it can go active. When the system itself
            // accepted it (systemAccepted=true), that step is skipped. Outgoing and Held calls go
            // straight to NotifyCallActive.
            if (state == CallState.Incoming && !systemAccepted)
            {
                try { CallControl.LogDebug($"WinVoipCallControl: Answering incoming {slot} call '{call.ContactName}'"); call.NotifyCallAccepted(VoipPhoneCallMedia.Audio); }
                catch (Exception ex) { CallControl.LogDebug($"WinVoipCallControl: NotifyCallAccepted threw: {ex.Message}"); }
            }
            // The slot state changes only if NotifyCallActive did not throw, so on failure the
            // stored state stays as it was.
            try { CallControl.LogDebug($"WinVoipCallControl: Activating {slot} call '{call.ContactName}'"); call.NotifyCallActive(); SetCallStateForSender(call, CallState.Active); }
            catch (Exception ex) { CallControl.LogDebug($"WinVoipCallControl: NotifyCallActive threw: {ex.Message}"); }
            CallControl.LogDebug($"WinVoipCallControl State: primary={primaryCallState}, secondary={secondaryCallState}");
        }

        /// <summary>Transition the given tracked call to held. Skips if already held. Call under <see cref="syncLock"/>.</summary>
        private void NotifyHeld(VoipPhoneCall call)
        {
            // Looks up the state the same way as NotifyActive. Only an existing Held state is
            // skipped, so Incoming or Outgoing calls are sent to NotifyCallHeld directly;
            // SetCallState activates them first where it needs to.
            var slot = IdentifyCall(call);
            var state = slot == CallSlot.Primary ? primaryCallState : secondaryCallState;
            if (state == CallState.Held) return;

            CallControl.LogDebug($"WinVoipCallControl: Notifying OS that {slot} call '{call.ContactName}' is held");
            // The stored state becomes Held only after the system call succeeds.
            try { call.NotifyCallHeld(); SetCallStateForSender(call, CallState.Held); }
            catch (Exception ex) { CallControl.LogDebug($"WinVoipCallControl: NotifyCallHeld threw: {ex.Message}"); }
            CallControl.LogDebug($"WinVoipCallControl State: primary={primaryCallState}, secondary={secondaryCallState}");
        }

        /*****************************************
         * Exported methods
         *****************************************/

        /// <returns>Always true</returns>
        public bool Disconnect()
        {
            // Ends all tracked calls without locking. The device and audio subscriptions stay
            // attached until Dispose.
            CallControl.LogDebug("WinVoipCallControl: Disconnect called");
            Idle();
            return true;
        }

        /// <returns>Always true</returns>
        public bool Destroy()
        {
            // Same effect as Disconnect; releasing subscriptions is left to Dispose.
            CallControl.LogDebug("WinVoipCallControl: Destroy called");
            Idle();
            return true;
        }

        /// <returns>true on success, false if call state management unavailable or a call could not be created</returns>
        public bool SetCallState(CallState newState)
        {
            // Applies the requested state by reusing, swapping or creating system calls so the two
            // slots match it. Each case first checks whether the target is already met and does
            // nothing then.
            CallControl.LogInfo($"WinVoipCallControl: SetCallState({newState}) called primary={primaryCallState}, secondary={secondaryCallState}");
            // With no coordinator, no call can be created, so every state, even Idle, is refused.
            if (coordinator == null)
                return false;
            lock (syncLock)
            {
                switch (newState)
                {
                    // Ends every tracked call; the two slots end up empty.
                    case CallState.Idle:
                        Idle();
                        break;

                    // Keeps exactly one incoming call. An existing incoming call in either slot is
                    // kept and the other call ended; otherwise everything is ended and a new
                    // incoming call is created.
                    case CallState.Incoming:
                        // Example: secondary Incoming and primary Active. Ending the primary
                        // promotes the incoming call to primary.
                        if (primaryCall != null && primaryCallState == CallState.Incoming && secondaryCall == null)
                        {
                            // Already incoming
                        }
                        else if (secondaryCall != null && secondaryCallState == CallState.Incoming)
                        {
                            // Secondary is incoming, cleanup primary
                            if (primaryCall != null)
                                CleanupCall(primaryCall);
                        }
                        else if (primaryCall != null && primaryCallState == CallState.Incoming)
                        {
                            // Primary is incoming, cleanup secondary
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else
                        {
                            // Everything is ended before creation, so a false return leaves no
                            // calls at all.
                            Idle();
                            var newIncoming = CreateIncomingCall();
                            if (newIncoming == null) return false;
                            primaryCall = newIncoming;
                            primaryCallState = CallState.Incoming;
                        }
                        break;

                    // Mirrors the Incoming case for an outgoing call, using CreateOutgoingCall.
                    case CallState.Outgoing:
                        if (primaryCall != null && primaryCallState == CallState.Outgoing && secondaryCall == null)
                        {
                            // Already outgoing
                        }
                        else if (secondaryCall != null && secondaryCallState == CallState.Outgoing)
                        {
                            // Secondary is outgoing, cleanup primary
                            if (primaryCall != null)
                                CleanupCall(primaryCall);
                        }
                        else if (primaryCall != null && primaryCallState == CallState.Outgoing)
                        {
                            // Primary is outgoing, cleanup secondary
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else
                        {
                            Idle();
                            var newOutgoing = CreateOutgoingCall();
                            if (newOutgoing == null) return false;
                            primaryCall = newOutgoing;
                            primaryCallState = CallState.Outgoing;
                        }
                        break;

                    // Keeps one call and makes it Active. An Incoming call is accepted first,
                    // another state is activated directly, and with no calls a new outgoing call
                    // is created and activated.
                    case CallState.Active:
                        if (primaryCall != null && primaryCallState == CallState.Active && secondaryCall == null)
                        {
                            // Already active
                        }
                        else if (secondaryCall != null && secondaryCallState == CallState.Active)
                        {
                            // Secondary call already active, clean up primary
                            if (primaryCall != null)
                                CleanupCall(primaryCall);
                        }
                        else if (primaryCall != null && primaryCallState == CallState.Active)
                        {
                            // Primary call already active, clean up secondary
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else if (secondaryCall != null && secondaryCallState == CallState.Incoming)
                        {
                            // Secondary incoming, handle it
                            if (primaryCall != null)
                                CleanupCall(primaryCall);
                            // After the cleanup above, the former secondary incoming call sits in
                            // the primary slot, so this activates, and first accepts, that call.
                            if (primaryCall != null)
                                NotifyActive(primaryCall);
                        }
                        else if (primaryCall != null && primaryCallState == CallState.Incoming)
                        {
                            // Primary is incoming, accept and activate it
                            NotifyActive(primaryCall);
                            // The primary is activated before the secondary is ended, so the
                            // surviving call never has to be promoted.
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else if (primaryCall != null)
                        {
                            // Primary has some other state, activate it
                            NotifyActive(primaryCall);
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else if (secondaryCall != null) //This shouldn't be possible without primary
                        {
                            CallControl.LogError("WinVoipCallControl: ERROR secondary call exists without a primary; this should not be possible. CleanupCall invariant violated.");
                            primaryCall = secondaryCall;
                            primaryCallState = secondaryCallState;
                            secondaryCall = null;
                            secondaryCallState = CallState.Idle;
                            NotifyActive(primaryCall);
                        }
                        else
                        {
                            // No calls at all, create outgoing
                            var newOutgoing = CreateOutgoingCall();
                            if (newOutgoing == null) return false;
                            primaryCall = newOutgoing;
                            primaryCallState = CallState.Outgoing;
                            NotifyActive(primaryCall);
                        }
                        break;

                    // Keeps one call and makes it Held. A call that is not Active is activated
                    // first, so Incoming or Outgoing calls pass through Active before NotifyHeld.
                    case CallState.Held:
                        if (primaryCall != null && primaryCallState == CallState.Held && secondaryCall == null)
                        {
                            // Already held
                        }
                        else if (secondaryCall != null && secondaryCallState == CallState.Held)
                        {
                            // Secondary call already held, clean up primary
                            if (primaryCall != null)
                                CleanupCall(primaryCall);
                        }
                        else if (primaryCall != null && primaryCallState == CallState.Held)
                        {
                            // Primary call already held, clean up secondary
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else if (primaryCall != null)
                        {
                            // Primary has some other state, activate it
                            if (primaryCallState != CallState.Active)
                                NotifyActive(primaryCall);
                            // For a new outgoing call the order is: created as Outgoing,
                            // activated, then held. The system never sees a held call that was
                            // never active.
                            NotifyHeld(primaryCall);
                            if (secondaryCall != null)
                                CleanupCall(secondaryCall);
                        }
                        else if (secondaryCall != null) //This shouldn't be possible without primary
                        {
                            CallControl.LogError("WinVoipCallControl: ERROR secondary call exists without a primary; this should not be possible. CleanupCall invariant violated.");
                            primaryCall = secondaryCall;
                            primaryCallState = secondaryCallState;
                            secondaryCall = null;
                            secondaryCallState = CallState.Idle;
                            if (primaryCallState != CallState.Active)
                                NotifyActive(primaryCall);
                            NotifyHeld(primaryCall);
                        }
                        else
                        {
                            // No calls at all, create outgoing
                            var newOutgoing = CreateOutgoingCall();
                            if (newOutgoing == null) return false;
                            primaryCall = newOutgoing;
                            primaryCallState = CallState.Outgoing;
                            NotifyActive(primaryCall);
                            NotifyHeld(primaryCall);
                        }
                        break;

                    // Target: primary Incoming and secondary Active. An incoming call in either
                    // slot is reused; otherwise the existing or a new call becomes the active
                    // secondary and a new incoming call is created as primary.
                    case CallState.ActiveAndIncoming:
                        if (primaryCall != null && primaryCallState == CallState.Incoming &&
                            secondaryCall != null && secondaryCallState == CallState.Active)
                        {
                            // Already in desired state
                            break;
                        }

                        // Both flags are computed before any change, so only one of the branches
                        // below runs.
                        bool hasIncomingInPrimary = primaryCall != null && primaryCallState == CallState.Incoming;
                        bool hasIncomingInSecondary = secondaryCall != null && secondaryCallState == CallState.Incoming;

                        // Example: primary Incoming and no secondary. A new outgoing call is
                        // created in the secondary slot and activated while the primary keeps
                        // ringing.
                        if (hasIncomingInPrimary)
                        {
                            // Primary is incoming, ensure secondary has active call
                            if (secondaryCall == null)
                            {
                                // Create a dummy outgoing call for secondary
                                var dummyOutgoing = CreateOutgoingCall();
                                if (dummyOutgoing == null) return false;
                                secondaryCall = dummyOutgoing;
                                secondaryCallState = CallState.Outgoing;
                                NotifyActive(secondaryCall);
                            }
                            else if (secondaryCallState != CallState.Active)
                            {
                                // Secondary exists but not active, make it active
                                NotifyActive(secondaryCall);
                            }
                        }
                        else if (hasIncomingInSecondary)
                        {
                            // Secondary is incoming, swap positions so it becomes primary
                            CallControl.LogDebug("WinVoipCallControl: Swapping primary/secondary so incoming call is primary");
                            // The swap keeps both calls and only exchanges slots and states, so
                            // neither call is ended. origPrimary may be null, which leaves the
                            // secondary slot empty.
                            var temp = secondaryCall;
                            var tempState = secondaryCallState;
                            var origPrimary = primaryCall;
                            var origPrimaryState = primaryCallState;

                            // Move incoming call to primary
                            primaryCall = temp;
                            primaryCallState = tempState;

                            // Move original primary to secondary
                            secondaryCall = origPrimary;
                            secondaryCallState = origPrimaryState;

                            // Ensure secondary is active
                            if (secondaryCall != null && secondaryCallState != CallState.Active)
                                NotifyActive(secondaryCall);
                        }
                        else
                        {
                            // Neither is incoming, make primary incoming and secondary active
                            VoipPhoneCall? newIncomingCall;
                            // The existing primary is activated and then moved to the secondary
                            // slot. The primary slot stays empty until the incoming call is
                            // created below.
                            if (primaryCall != null)
                            {
                                // Primary exists, ensure it's active
                                if (secondaryCall != null)
                                    CleanupCall(secondaryCall);

                                if (primaryCallState != CallState.Active)
                                    NotifyActive(primaryCall);

                                // Moves the state along with the call, so secondaryCallState
                                // reflects what NotifyActive just stored.
                                secondaryCall = primaryCall;
                                secondaryCallState = primaryCallState;
                                primaryCall = null;
                                primaryCallState = CallState.Idle;
                            }
                            else
                            {
                                // No primary, create outgoing for secondary
                                var newOutgoing = CreateOutgoingCall();
                                if (newOutgoing == null) return false;
                                secondaryCall = newOutgoing;
                                secondaryCallState = CallState.Outgoing;
                                NotifyActive(secondaryCall);
                            }

                            // Create incoming call for primary
                            newIncomingCall = CreateIncomingCall();
                            // If creation fails here, the active call stays in the secondary slot
                            // with the primary slot empty.
                            if (newIncomingCall == null) return false;
                            primaryCall = newIncomingCall;
                            primaryCallState = CallState.Incoming;
                        }
                        break;

                    // Target: one Active and one Held call, in either slot. Existing calls are
                    // adjusted where possible, and outgoing calls are created to make up a missing
                    // pair.
                    case CallState.ActiveAndHeld:
                        bool primaryIsActive = primaryCall != null && primaryCallState == CallState.Active;
                        bool secondaryIsActive = secondaryCall != null && secondaryCallState == CallState.Active;
                        bool primaryIsHeld = primaryCall != null && primaryCallState == CallState.Held;
                        bool secondaryIsHeld = secondaryCall != null && secondaryCallState == CallState.Held;

                        // Accepts either arrangement. Example: primary Held and secondary Active
                        // already meets the target and nothing changes.
                        if ((primaryIsActive || secondaryIsActive) && (primaryIsHeld || secondaryIsHeld))
                        {
                            // Already in desired state
                            break;
                        }
                        else if (primaryCall != null && secondaryCall != null)
                        {
                            // Both exist, ensure one is active and one is held
                            if (primaryCallState == CallState.Active && secondaryCallState == CallState.Active)
                            {
                                // Hold the secondary
                                NotifyHeld(secondaryCall);
                            }
                            else if (primaryCallState == CallState.Held && secondaryCallState == CallState.Held)
                            {
                                // Activate primary
                                NotifyActive(primaryCall);
                            }
                            else if (primaryCallState == CallState.Incoming || primaryCallState == CallState.Outgoing)
                            {
                                // Made an outgoing call with secondary as active call
                                NotifyHeld(secondaryCall);
                                // Hold comes first, so the system never has two active calls at
                                // once when the primary goes active.
                                NotifyActive(primaryCall);
                            }
                            else if (secondaryCallState == CallState.Incoming || secondaryCallState == CallState.Outgoing)
                            {
                                // Made an outgoing call with primary as active call
                                NotifyHeld(primaryCall);
                                // Same order reversed: the primary is held before the secondary is
                                // activated.
                                NotifyActive(secondaryCall);
                            }
                        }
                        else if (primaryCall != null)
                        {
                            // Primary exists, ensure it's active, create outgoing for held
                            if (primaryCallState != CallState.Active)
                                NotifyActive(primaryCall);

                            // The existing primary becomes the held call and the new outgoing call
                            // the active secondary.
                            NotifyHeld(primaryCall);
                            var newOutgoing = CreateOutgoingCall();
                            if (newOutgoing == null) return false;
                            secondaryCall = newOutgoing;
                            secondaryCallState = CallState.Outgoing;
                            NotifyActive(secondaryCall);
                        }
                        else if (secondaryCall != null) //This shouldn't be possible without primary
                        {
                            CallControl.LogError("WinVoipCallControl: ERROR secondary call exists without a primary; this should not be possible. CleanupCall invariant violated.");
                            primaryCall = secondaryCall;
                            primaryCallState = secondaryCallState;
                            secondaryCall = null;
                            secondaryCallState = CallState.Idle;
                            if (primaryCallState != CallState.Active)
                                NotifyActive(primaryCall);
                            NotifyHeld(primaryCall);
                            var newOutgoing = CreateOutgoingCall();
                            if (newOutgoing == null) return false;
                            secondaryCall = newOutgoing;
                            secondaryCallState = CallState.Outgoing;
                            NotifyActive(secondaryCall);
                        }
                        else
                        {
                            // No calls, create two
                            var outgoing1 = CreateOutgoingCall();
                            // A failure on the first call leaves no calls. A failure on the second
                            // leaves one held primary and returns false.
                            if (outgoing1 == null) return false;
                            primaryCall = outgoing1;
                            primaryCallState = CallState.Outgoing;
                            NotifyActive(primaryCall);
                            NotifyHeld(primaryCall);
                            var outgoing2 = CreateOutgoingCall();
                            if (outgoing2 == null) return false;
                            secondaryCall = outgoing2;
                            secondaryCallState = CallState.Outgoing;
                            NotifyActive(secondaryCall);
                        }
                        break;

                    // Any state not listed above ends all calls, as Idle does.
                    default:
                        Idle();
                        break;
                }
            }
            return true;
        }

        /// <returns>Always true</returns>
        public bool SetMuteState(bool muteState)
        {
            CallControl.LogDebug($"WinVoipCallControl: SetMuteState({muteState}) called");
            // Without a resolved capture endpoint, the request is ignored and nothing is muted.
            if (audioMmDevice != null)
            {
                lock (syncLock)
                {
                    // Stored first, so the volume notification triggered by the write below
                    // matches and raises no Mute or Unmute back to the caller.
                    lastReportedMuteState = muteState;
                }
                // Writes the endpoint's mute flag directly; the system applies it to the headset's
                // capture endpoint.
                audioMmDevice.AudioEndpointVolume.Mute = muteState;
            }
            return true;
        }

        /// <summary>
        /// Fixed result; this class reports only one protocol.
        /// </summary>
        public InternalProtocol GetCurrentProtocol()
        {
            CallControl.LogDebug("WinVoipCallControl: GetCurrentProtocol called");
            return InternalProtocol.VoipCallCoordinator;
        }

        /// <summary>
        /// Returns the same single value as GetCurrentProtocol.
        /// </summary>
        public InternalProtocol GetSupportedProtocols()
        {
            CallControl.LogDebug("WinVoipCallControl: GetSupportedProtocols called");
            return InternalProtocol.VoipCallCoordinator;
        }

        /// <returns>Formatted MAC of tracked device, null otherwise</returns>
        public string? GetDeviceId()
        {
            // Null until the asynchronous subscription has found the device, and again after
            // Dispose.
            if (trackedDevice == null) return null;
            var addr = trackedDevice.BluetoothAddress;
            // Takes the low 48 bits most significant byte first, e.g. 0x1A2B3C4D5E6F becomes
            // "1A:2B:3C:4D:5E:6F".
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                (addr >> 40) & 0xFF, (addr >> 32) & 0xFF, (addr >> 24) & 0xFF,
                (addr >> 16) & 0xFF, (addr >> 8) & 0xFF, addr & 0xFF);
        }

        /*****************************************
         * Utility methods
         *****************************************/

        private static string ExtractMmdevEndpointId(string winrtDeviceId)
        {
            // Splits the WinRT endpoint id on '#'. When the second piece is MMDEVAPI, the third
            // piece is the endpoint id NAudio accepts. Example: "A#MMDEVAPI#B#C" gives "B".
            var parts = winrtDeviceId.Split('#');
            if (parts.Length >= 3 && parts[1].Equals("MMDEVAPI", StringComparison.OrdinalIgnoreCase))
                return parts[2];
            // Any other shape is returned as is, so GetDevice is tried with the full id.
            return winrtDeviceId; // pass through unchanged
        }

        /// <summary>Parse "AA:BB:CC:DD:EE:FF" or "AA-BB-CC-DD-EE-FF" into a 64-bit address.</summary>
        internal static bool TryParseBluetoothAddress(string address, out ulong result)
        {
            // result is zeroed first so every false return leaves it at 0.
            result = 0;
            // Either separator is accepted, even mixed in one string. Exactly six groups are
            // required, so a 5- or 7-group string fails.
            var parts = address.Split(':', '-');
            if (parts.Length != 6) return false;

            ulong value = 0;
            foreach (var part in parts)
            {
                // Each group must fit in one byte as hex; an empty group or a value above FF fails
                // the whole parse.
                if (!byte.TryParse(part, System.Globalization.NumberStyles.HexNumber, null, out var b))
                    return false;
                // Shifts earlier groups up one byte each, e.g. "1A:2B:3C:4D:5E:6F" builds
                // 0x1A2B3C4D5E6F.
                value = (value << 8) | b;
            }
            result = value;
            return true;
        }

        /// <summary>Resolve a connected device by name or Bluetooth address, confirm HFP is present and return its formatted address.</summary>
        internal static async Task<string?> DeviceSupportsHfpAsync(string nameOrId)
        {
            try
            {
                BluetoothDevice? device;
                // Any string that parses as six hex groups is taken as an address, even if it was
                // meant as a device name.
                if (TryParseBluetoothAddress(nameOrId, out var addr))
                {
                    // nameOrId is already a Bluetooth address, look up directly
                    CallControl.LogDebug($"WinVoipCallControl: '{nameOrId}' parsed as BT address, looking up device directly");
                    device = await BluetoothDevice.FromBluetoothAddressAsync(addr);
                    if (device == null)
                    {
                        CallControl.LogInfo($"WinVoipCallControl: No paired BT device found for address '{nameOrId}'");
                        return null;
                    }
                    if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    {
                        CallControl.LogInfo($"WinVoipCallControl: Device '{device.Name}' ({nameOrId}) is not connected, skipping WinVoip");
                        return null;
                    }
                }
                else
                {
                    // Name passed, match paired devices whose name contains it
                    var selector = BluetoothDevice.GetDeviceSelector();
                    var allDevices = await DeviceInformation.FindAllAsync(selector);
                    // Substring match on the paired device name, ignoring case, e.g. "set" matches
                    // a device whose name contains "Headset".
                    var matching = allDevices.Where(d => d.Name.Contains(nameOrId, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matching.Count == 0)
                    {
                        CallControl.LogInfo($"WinVoipCallControl: No paired BT device found matching '{nameOrId}'");
                        return null;
                    }

                    // Filter to connected devices only, no sense in exposing one that's disconnected
                    var connected = new List<BluetoothDevice>();
                    // Each match is opened as a BluetoothDevice to read its live connection
                    // status; matches that cannot be opened or are not connected are dropped.
                    foreach (var m in matching)
                    {
                        CallControl.LogDebug($"WinVoipCallControl: Found paired BT device match '{m.Name}' (Id: {m.Id})");
                        var btDev = await BluetoothDevice.FromIdAsync(m.Id);
                        if (btDev != null && btDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
                            connected.Add(btDev);
                    }
                    if (connected.Count == 0)
                    {
                        CallControl.LogInfo($"WinVoipCallControl: No connected BT device found matching '{nameOrId}', skipping WinVoip");
                        return null;
                    }
                    // More than one connected match returns null rather than picking one.
                    if (connected.Count > 1)
                    {
                        // Ambiguous, can't determine which device the caller intended
                        var names = string.Join(", ", connected.Select(d => $"'{d.Name}'"));
                        CallControl.LogError($"WinVoipCallControl: Multiple connected BT devices match '{nameOrId}': {names} - cannot determine which to use, skipping WinVoip");
                        return null;
                    }
                    device = connected[0];
                }

                // Uncached, so the device itself is queried for the service instead of relying on
                // stored records.
                var result = await device.GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(HfpServiceUuid), BluetoothCacheMode.Uncached);
                bool hfpPresent = result.Services.Count > 0;
                CallControl.LogInfo($"WinVoipCallControl: Device '{device.Name}' HFP support: {hfpPresent}");
                if (!hfpPresent)
                    return null; // Paired but no HFP, skip

                // Check the replicant GATT service over LE to determine whether this device is handled elsewhere
                try
                {
                    // The LE handle is disposed when this try block exits. A null result skips the
                    // GATT check and the device is still returned.
                    using var leDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(device.BluetoothAddress);
                    if (leDevice != null)
                    {
                        // Only a successful lookup with at least one service excludes the device;
                        // any other status lets it through.
                        var gattResult = await leDevice.GetGattServicesForUuidAsync(ReplicantGattServiceUuid, BluetoothCacheMode.Uncached);
                        if (gattResult.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                            && gattResult.Services.Count > 0)
                        {
                            // Replicant GATT service present, this is the replicant device handle, not WinVoip, skip
                            CallControl.LogInfo($"WinVoipCallControl: Device '{device.Name}' supports replicant GATT service, skipping WinVoip");
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CallControl.LogInfo($"WinVoipCallControl: Could not open LE device for GATT check on '{device.Name}': {ex.Message}");
                    // Can't verify, fall through and expose it
                }

                var address = device.BluetoothAddress;
                // Same six-byte, colon-separated format as GetDeviceId, so the returned string
                // also parses back through TryParseBluetoothAddress.
                var addrString = $"{(address >> 40) & 0xFF:X2}:{(address >> 32) & 0xFF:X2}:{(address >> 24) & 0xFF:X2}:{(address >> 16) & 0xFF:X2}:{(address >> 8) & 0xFF:X2}:{address & 0xFF:X2}";
                CallControl.LogInfo($"WinVoipCallControl: Device '{device.Name}' passed all checks, using WinVoip (address: {addrString})");
                return addrString;
            }
            catch (Exception ex)
            {
                // Any failure in lookup or service discovery returns null, so the caller treats
                // the device as unsupported.
                CallControl.LogError($"WinVoipCallControl: HFP check failed for '{nameOrId}': {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Releases the audio and device subscriptions first, so no mute or disconnect event can
        /// fire during call teardown, then ends the calls under the lock.
        /// </summary>
        public void Dispose()
        {
            CallControl.LogDebug("WinVoipCallControl: Dispose called");
            if (audioMmDevice != null)
            {
                // The handler is detached before the device is disposed, so no callback can touch
                // a released endpoint.
                audioMmDevice.AudioEndpointVolume.OnVolumeNotification -= OnAudioVolumeNotification;
                audioMmDevice.Dispose();
                audioMmDevice = null;
            }
            if (trackedDevice != null)
            {
                trackedDevice.ConnectionStatusChanged -= OnDeviceConnectionStatusChanged;
                trackedDevice.Dispose();
                trackedDevice = null;
            }
            lock (syncLock)
            {
                // Secondary first, for the same reason as in Idle: ending the primary first would
                // promote the secondary and leave it running.
                if (secondaryCall != null)
                    CleanupCall(secondaryCall);
                if (primaryCall != null)
                    CleanupCall(primaryCall);
            }
        }
    }
}
