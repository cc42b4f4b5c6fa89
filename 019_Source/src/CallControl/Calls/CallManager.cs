/*
 * Mirrors the calls that softphone plugins report into a shared call registry, and drives each
 * plugin's device controller to match, while turning device button requests back into plugin
 * commands. Plugin events arrive through handlers subscribed in the constructor. Each handler
 * takes lockObject, adds, re-states or removes calls (putting a previously active call on hold
 * when another becomes active), and then resolves one combined device state from all calls that
 * map to the same device. Device requests flow the other way and are forwarded to the plugin
 * command interface without taking the lock, except Flash, which reads the registry to choose
 * between answer, hold and resume. Radio link commands depend on whether any call remains on a
 * device and on the global keepLinkUpAlwaysActive setting. Dispose detaches every handler once.
 */
using CallControl.CallControlProvider;
using CallControl.Services;
using CallControl.Softphones;
using CallControl.Utilities;
using CallControlSDK;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Calls
{
    /// <summary>
    /// The class subscribes to plugin and device events while it is being constructed, so it reacts
    /// to events as soon as construction ends. Dispose is the only place where those subscriptions
    /// are removed.
    /// </summary>
    public class CallManager : ICallManager, IDisposable
    {
        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked.Exchange, so two concurrent Dispose calls
        /// still unsubscribe only once.
        /// </summary>
        private int disposed;
        private readonly ILogger<CallManager> logger;
        private readonly IPluginDeviceResolver pluginDeviceResolver;
        private readonly ICallStateRegistry callRegistry;
        private readonly IDeviceActionRouter deviceActionRouter;
        private readonly ISoftphonePluginsEvents softphonesEvents;
        private readonly ISoftphonePluginsCommands softphonesCommands;
        private readonly ICallFactory callFactory;
        /// <summary>
        /// Starts as false, so devices with no calls get LinkDown until a setting is reported. It
        /// is written under lockObject by HandleKeepLinkUpSettingChanged and read by
        /// ApplyRadioLinkPreference whenever a device runs out of calls.
        /// </summary>
        private bool keepLinkUpAlwaysActive;

        /// <summary>
        /// Raised with the call's CallInfo after its StateName has been overwritten. This happens
        /// only when the registry reaches exactly one call through an outgoing or accepted call, or
        /// drops to zero through an ended call; incoming, held and resumed calls never raise it.
        /// </summary>
        public event Action<CallInfo>? CallControlEvent;

        // EVENT Gets fired if there is a change to the calling
        // bool --> indicates if a call is in progress or not.
        public event Action<bool>? InCallStateChanged;

        // Fires a value pair with the device id and IsMuted
        public event Action<string, bool>? DeviceMuteStateChanged;

        /// <summary>
        /// Serialises the plugin event handlers and the public entry points. Nested paths re-enter
        /// it on the same thread (CreateOutgoingCall inside OnOutgoingCall, OnCallEnded inside
        /// OnPluginEndAllCalls); this works because C# lock is reentrant for the owning thread.
        /// Events raised inside these paths run their subscribers while the lock is still held.
        /// </summary>
        private readonly object lockObject = new();

        /// <summary>
        /// Every dependency is assigned before any subscription is made, so a handler that fires
        /// right away never sees an unassigned field.
        /// </summary>
        public CallManager(
            IPluginDeviceResolver pluginDeviceResolver,
            ICallStateRegistry callRegistry,
            IDeviceActionRouter deviceActionRouter,
            ISoftphonePluginsEvents softphonesEvents,
            ISoftphonePluginsCommands softphonesCommands,
            ICallFactory callFactory,
            ILoggerFactory loggerFactory)
        {
            this.pluginDeviceResolver = pluginDeviceResolver;
            this.callRegistry = callRegistry;
            this.deviceActionRouter = deviceActionRouter;
            this.softphonesEvents = softphonesEvents;
            this.softphonesCommands = softphonesCommands;
            this.callFactory = callFactory;
            this.logger = loggerFactory.CreateLogger<CallManager>();
            SubscribeToPluginEvents();
            SubscribeToDeviceEvents();
        }

        /// <summary>
        /// Wires eleven plugin events to handlers. CallResumed is routed to OnCallUnHeld, and
        /// AllCallsEnded is routed to OnPluginEndAllCalls. UnsubscribeFromPluginEvents must be kept
        /// in step with this list.
        /// </summary>
        private void SubscribeToPluginEvents()
        {
            softphonesEvents.IncomingCallRinging += OnIncomingCall;
            softphonesEvents.OutgoingCallStarted += OnOutgoingCall;
            softphonesEvents.CallAccepted += OnCallAccepted;
            softphonesEvents.CallAcceptedOrDeclined += OnCallAcceptedOrDeclined;
            softphonesEvents.CallEnded += OnCallEnded;
            softphonesEvents.EndCallConfirmationShowed += OnEndCallConfirmationShowed;
            softphonesEvents.CallHeld += OnCallHeld;
            softphonesEvents.CallResumed += OnCallUnHeld;
            softphonesEvents.AllCallsEnded += OnPluginEndAllCalls;
            softphonesEvents.CallMuted += OnPluginCallMuted;
            softphonesEvents.CallUnmuted += OnPluginCallUnmuted;
        }

        /// <summary>
        /// Must detach exactly the handlers attached in SubscribeToPluginEvents. A handler left
        /// attached would keep this instance reachable and still reacting to plugin events after
        /// Dispose.
        /// </summary>
        private void UnsubscribeFromPluginEvents()
        {
            softphonesEvents.IncomingCallRinging -= OnIncomingCall;
            softphonesEvents.OutgoingCallStarted -= OnOutgoingCall;
            softphonesEvents.CallAccepted -= OnCallAccepted;
            softphonesEvents.CallAcceptedOrDeclined -= OnCallAcceptedOrDeclined;
            softphonesEvents.CallEnded -= OnCallEnded;
            softphonesEvents.EndCallConfirmationShowed -= OnEndCallConfirmationShowed;
            softphonesEvents.CallHeld -= OnCallHeld;
            softphonesEvents.CallResumed -= OnCallUnHeld;
            softphonesEvents.AllCallsEnded -= OnPluginEndAllCalls;
            softphonesEvents.CallMuted -= OnPluginCallMuted;
            softphonesEvents.CallUnmuted -= OnPluginCallUnmuted;
        }

        /// <summary>
        /// Wires seven device requests (answer, end, reject, hold, resume, flash, mute) to the
        /// forwarding handlers below. UnsubscribeFromDeviceEvents mirrors this list.
        /// </summary>
        private void SubscribeToDeviceEvents()
        {
            deviceActionRouter.AnswerRequested += OnDeviceAnswerRequested;
            deviceActionRouter.EndRequested += OnDeviceEndRequested;
            deviceActionRouter.RejectRequested += OnDeviceRejectRequested;
            deviceActionRouter.HoldRequested += OnDeviceHoldRequested;
            deviceActionRouter.ResumeRequested += OnDeviceResumeRequested;
            deviceActionRouter.FlashRequested += OnDeviceFlashRequested;
            deviceActionRouter.MuteRequested += OnDeviceMuteRequested;
        }

        private void UnsubscribeFromDeviceEvents()
        {
            deviceActionRouter.AnswerRequested -= OnDeviceAnswerRequested;
            deviceActionRouter.EndRequested -= OnDeviceEndRequested;
            deviceActionRouter.RejectRequested -= OnDeviceRejectRequested;
            deviceActionRouter.HoldRequested -= OnDeviceHoldRequested;
            deviceActionRouter.ResumeRequested -= OnDeviceResumeRequested;
            deviceActionRouter.FlashRequested -= OnDeviceFlashRequested;
            deviceActionRouter.MuteRequested -= OnDeviceMuteRequested;
        }

        /// <summary>
        /// This handler and the four that follow it forward the device request as-is, without the
        /// lock and without checking the registry. The registry and the device change only when the
        /// plugin later reports the outcome through one of its own events, such as CallAccepted.
        /// </summary>
        private void OnDeviceAnswerRequested(Guid pluginId, Guid callId)
        {
            softphonesCommands.AnswerCall(pluginId, callId);
        }

        private void OnDeviceEndRequested(Guid pluginId, Guid callId)
        {
            softphonesCommands.EndCall(pluginId, callId);
        }

        private void OnDeviceRejectRequested(Guid pluginId, Guid callId)
        {
            softphonesCommands.RejectCall(pluginId, callId);
        }

        private void OnDeviceHoldRequested(Guid pluginId, Guid callId)
        {
            softphonesCommands.HoldCall(pluginId, callId);
        }

        private void OnDeviceResumeRequested(Guid pluginId, Guid callId)
        {
            softphonesCommands.ResumeCall(pluginId, callId);
        }

        /// <summary>
        /// Mute requests carry no call id, so the plugin receives only the desired mute flag and
        /// applies it to whatever call it considers current.
        /// </summary>
        private void OnDeviceMuteRequested(Guid pluginId, bool isMuted)
        {
            softphonesCommands.SetMute(pluginId, isMuted);
        }

        /// <summary>
        /// For Teams, the FLASH request goes to the plugin unchanged. For every other plugin, the
        /// request is mapped by the call's registry state: Incoming sends AnswerCall, Active sends
        /// HoldCall, and Held sends ResumeCall. For example, pressing flash during an active call
        /// on another plugin sends HoldCall, and the later CallHeld event updates the registry. The
        /// registry is read here without lockObject.
        /// </summary>
        private void OnDeviceFlashRequested(Guid pluginId, Guid callId)
        {
            if (pluginId == PluginGuid.TEAMS)
            {
                // Teams: forward FLASH unchanged so the plugin can handle it.
                softphonesCommands.Flash(pluginId, callId);
                return;
            }

            // If the device sends an id that is not in the registry, the request is dropped with a
            // warning and no command reaches the plugin.
            ICall? call = callRegistry.FindById(callId);
            if (call == null)
            {
                logger.LogWarning("OnDeviceFlashRequested: Call {CallId} not found in registry.", callId);
                return;
            }

            // Any state other than Incoming, Active or Held, such as Outgoing, results in only a
            // warning and no command.
            switch (call.State)
            {
                case CallState.Incoming:
                    logger.LogInformation("OnDeviceFlashRequested: Answering incoming call {CallId} on plugin {PluginName}.", callId, PluginGuid.ToDisplayName(pluginId));
                    softphonesCommands.AnswerCall(pluginId, callId);
                    break;
                case CallState.Active:
                    logger.LogInformation("OnDeviceFlashRequested: Holding active call {CallId} on plugin {PluginName}.", callId, PluginGuid.ToDisplayName(pluginId));
                    softphonesCommands.HoldCall(pluginId, callId);
                    break;
                case CallState.Held:
                    logger.LogInformation("OnDeviceFlashRequested: Resuming held call {CallId} on plugin {PluginName}.", callId, PluginGuid.ToDisplayName(pluginId));
                    softphonesCommands.ResumeCall(pluginId, callId);
                    break;
                default:
                    logger.LogWarning("OnDeviceFlashRequested: Call {CallId} in unexpected state {State}.", callId, call.State);
                    break;
            }
        }

        /// <summary>
        /// Combines one call's state with the states of the other registered calls on the same
        /// device. This gives a single state for the device, because one device may serve calls
        /// from several plugins. Traced examples: A is Active and B on the same device is Incoming,
        /// which gives ActiveAndIncoming. A is Held and B is Active, which gives ActiveAndHeld. A
        /// is Incoming and B is in any state, which gives ActiveAndIncoming. A is Active and no
        /// other call exists, which gives Active. An id that is not in the registry, or any other
        /// state such as Ended, gives Idle.
        /// </summary>
        private CallControlSDK.CallState ResolveDeviceState(Guid callId)
        {
            ICall? call = callRegistry.FindById(callId);
            if (call == null)
            {
                return CallControlSDK.CallState.Idle;
            }

            string callDeviceId = pluginDeviceResolver.GetDeviceIdForPlugin(call.PluginId);
            // Looks up the device id for every registered call. Calls whose plugins have no device
            // id are grouped together, as AreOnSameDevice treats two unset ids as equal.
            List<ICall> otherCallsOnDevice = callRegistry.GetAll()
                .Where(c => c.Id != callId && AreOnSameDevice(callDeviceId, pluginDeviceResolver.GetDeviceIdForPlugin(c.PluginId)))
                .ToList();

            // In the Active branch, any other call that is not Incoming counts as held, so a
            // second call in any state yields ActiveAndHeld.
            return call.State switch
            {
                CallState.Active => otherCallsOnDevice.Any(c => c.State == CallState.Incoming) ? CallControlSDK.CallState.ActiveAndIncoming :
                          otherCallsOnDevice.Count > 0 ? CallControlSDK.CallState.ActiveAndHeld :
                          CallControlSDK.CallState.Active,
                CallState.Incoming => otherCallsOnDevice.Count > 0 ? CallControlSDK.CallState.ActiveAndIncoming :
                           CallControlSDK.CallState.Incoming,
                CallState.Held => otherCallsOnDevice.Any(c => c.State == CallState.Active) ? CallControlSDK.CallState.ActiveAndHeld :
                       CallControlSDK.CallState.Held,
                _ => CallControlSDK.CallState.Idle
            };
        }

        /// <summary>
        /// Worked cases: "ABC" against "abc" gives true (case-insensitive); null against "" gives
        /// true, because both count as unset; "" against "ABC" gives false.
        /// </summary>
        private static bool AreOnSameDevice(string deviceA, string deviceB)
        {
            bool isDeviceASet = !string.IsNullOrEmpty(deviceA);
            bool isDeviceBSet = !string.IsNullOrEmpty(deviceB);
            // Two unset ids match, so calls from plugins without a device still see each other
            // when a combined state is resolved.
            if (!isDeviceASet && !isDeviceBSet)
            {
                return true;
            }

            if (isDeviceASet != isDeviceBSet)
            {
                return false;
            }

            return String.Equals(deviceA, deviceB, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records the new state first and then resolves the device state, so the call's own new
        /// state counts in the result. If no controller is found, the registry is still updated but
        /// the device is left unchanged. For Ended, the resolution gives Idle, which idles the
        /// device; RemoveCall then re-syncs the device to any call that remains.
        /// </summary>
        private void ApplyCallStateChange(ICall call, CallState state)
        {
            // This must come before ResolveDeviceState, which reads states from the registry; in
            // the other order the device would reflect the old state.
            callRegistry.UpdateCallState(call.Id, state);
            var deviceState = ResolveDeviceState(call.Id);
            logger.LogInformation("ApplyCallStateChange() CallId: {CallId}, Type: {CallType}, State: {State} --> {NewState}, DeviceState: {DeviceState}",
              call.Id, call.Type, call.State, state, deviceState);

            // The controller is chosen by the changing call's plugin. Any other plugin's device
            // that shares calls with it is not touched here.
            Result<IDeviceCallController, string> controllerResult =
                pluginDeviceResolver.GetControllerForPlugin(call.PluginId);
            if (controllerResult.IsSuccess)
            {
                ApplyDeviceState(controllerResult.Value, deviceState);
            }
            else
            {
                logger.LogWarning("ApplyCallStateChange: Can't make device state transition, no controller for plugin {PluginName}: {Error}",
                    PluginGuid.ToDisplayName(call.PluginId), controllerResult.Error);
            }
        }

        /// <summary>
        /// When a new call becomes active, the previously active call is put on hold.
        /// </summary>
        /// <param name="previousActive">The call that was active before the new one becomes active.</param>
        /// <param name="newCallPluginId">Plugin ID of the incoming/outgoing call that triggered the switch.</param>
        private void HoldPreviousActiveCall(ICall previousActive, Guid newCallPluginId)
        {
            // A hold command is only sent when the previous call belongs to another plugin;
            // a plugin is assumed to hold its own call.
            if (previousActive.PluginId != newCallPluginId)
            {
                logger.LogInformation("HoldPreviousActiveCall(): Cross-plugin hold. Sending HoldCall to plugin {PluginName} for call {CallId}.",
                    PluginGuid.ToDisplayName(previousActive.PluginId), previousActive.Id);
                softphonesCommands.HoldCall(previousActive.PluginId, previousActive.Id);

                // The device is set to Held here only when the previous plugin has a device id
                // that differs from the new call's device. When both plugins share a device, the
                // caller's ApplyCallStateChange for the new call already resolves the shared
                // device to ActiveAndHeld, because the previous call is marked Held below first.
                string previousDeviceId = pluginDeviceResolver.GetDeviceIdForPlugin(previousActive.PluginId);
                string newDeviceId = pluginDeviceResolver.GetDeviceIdForPlugin(newCallPluginId);
                // An empty or whitespace device id on the previous plugin skips the device
                // command, since there is no device to address.
                if (!string.IsNullOrWhiteSpace(previousDeviceId) && previousDeviceId != newDeviceId)
                {
                    Result<IDeviceCallController, string> previousControllerResult = pluginDeviceResolver.GetControllerForPlugin(previousActive.PluginId);
                    if (previousControllerResult.IsSuccess)
                    {
                        logger.LogInformation("HoldPreviousActiveCall(): Different devices detected. Setting device for plugin {PluginName} to Held.",
                            PluginGuid.ToDisplayName(previousActive.PluginId));
                        ApplyDeviceState(previousControllerResult.Value, CallControlSDK.CallState.Held);
                    }
                }
            }
            // The previous call is marked Held in the registry for both same-plugin and
            // cross-plugin cases. This happens before the caller applies Active to the new call,
            // so the combined device state resolves correctly.
            callRegistry.UpdateCallState(previousActive.Id, CallState.Held);
        }

        /// <summary>
        /// Re-targets a device that a plugin is leaving. It must be called while the resolver still
        /// maps the plugin to that device, because the device is found from the plugin's current
        /// mapping; an empty mapping returns at once. If another plugin's call remains on the
        /// device, the device is synced to it. Otherwise the device is idled and the radio link
        /// preference is applied.
        /// </summary>
        public void ReleaseDeviceForPlugin(Guid pluginId)
        {
            string currentDeviceId;
            lock (lockObject)
            {
                // The departing plugin's current device id is the only way this method learns
                // which device to re-target.
                currentDeviceId = pluginDeviceResolver.GetDeviceIdForPlugin(pluginId);
                if (String.IsNullOrEmpty(currentDeviceId))
                {
                    return;
                }

                // Only calls from other plugins are kept, so the departing plugin's calls do not
                // affect the result. Because currentDeviceId is non-empty here, calls from plugins
                // without a device never match.
                List<ICall> remainingCallsOnSameDevice = callRegistry.GetAll()
                    .Where(c => c.PluginId != pluginId &&
                        String.Equals(pluginDeviceResolver.GetDeviceIdForPlugin(c.PluginId), currentDeviceId,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Priority is Incoming, then Active, then Held. For example, if the remaining
                // calls are X Held and Y Incoming, bestCall is Y; X counts as the other call, and
                // the device is set to ActiveAndIncoming.
                ICall? bestCall = remainingCallsOnSameDevice.FirstOrDefault(c => c.State == CallState.Incoming) ??
                            remainingCallsOnSameDevice.FirstOrDefault(c => c.State == CallState.Active) ??
                            remainingCallsOnSameDevice.FirstOrDefault(c => c.State == CallState.Held);

                if (bestCall != null)
                {
                    // SyncDeviceToState uses the resolver internally which still sees the departing plugin's registry 
                    // entries. Pass the correct desired state directly instead.
                    CallControlSDK.CallState desiredDeviceState = ResolveStateFromRemainingCalls(bestCall, remainingCallsOnSameDevice);
                    Result<IDeviceCallController, string> controllerResult = pluginDeviceResolver.GetControllerForPlugin(bestCall.PluginId);
                    if (controllerResult.IsSuccess)
                    {
                        logger.LogInformation("IdleDeviceForPlugin: Plugin {PluginName} leaving {DeviceId}; syncing to remaining call {CallId} in state {CallState}, resolved device state: {DeviceState}.",
                            PluginGuid.ToDisplayName(pluginId), currentDeviceId, bestCall.Id, bestCall.State, desiredDeviceState);
                        controllerResult.Value.SyncDeviceToState(desiredDeviceState);
                        return;
                    }
                }
                else
                {
                    logger.LogInformation("IdleDeviceForPlugin: Plugin {PluginName} leaving {DeviceId}; no remaining calls, idling.", PluginGuid.ToDisplayName(pluginId),
                        currentDeviceId);
                    // No call is left to name a plugin, so the controller is looked up by device
                    // id. If that lookup fails, the device is left as it was.
                    Result<IDeviceCallController, string> controllerResult = pluginDeviceResolver.GetControllerForDevice(currentDeviceId);
                    if (controllerResult.IsSuccess)
                    {
                        controllerResult.Value.Idle();
                        ApplyRadioLinkPreference(controllerResult.Value, currentDeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the resolved device state for a call without changing the registry. It uses
        /// SyncDeviceToState instead of the per-state controller methods. When no controller is
        /// found, it does nothing and logs nothing.
        /// </summary>
        private void SyncDeviceState(ICall call)
        {
            CallControlSDK.CallState desiredDeviceState = ResolveDeviceState(call.Id);
            Result<IDeviceCallController, string> controllerResult = pluginDeviceResolver.GetControllerForPlugin(call.PluginId);
            if (controllerResult.IsSuccess)
            {
                logger.LogInformation("SyncDeviceState: Syncing device for plugin {PluginName} to call {CallId} in state {CallState}, resolved device state: {DeviceState}.",
                    PluginGuid.ToDisplayName(call.PluginId), call.Id, call.State, desiredDeviceState);
                controllerResult.Value.SyncDeviceToState(desiredDeviceState);
            }
        }

        /// <summary>
        /// Uses the same mapping as ResolveDeviceState, but on a list supplied by the caller. This
        /// keeps the departing plugin's calls out of the result. Example: bestCall Active with one
        /// remaining Incoming call gives ActiveAndIncoming; bestCall Held with no remaining Active
        /// call gives Held.
        /// </summary>
        private static CallControlSDK.CallState ResolveStateFromRemainingCalls(ICall bestCall, List<ICall> allRemainingCalls)
        {
            List<ICall> otherCalls = allRemainingCalls.Where(c => c.Id != bestCall.Id).ToList();

            return bestCall.State switch
            {
                CallState.Active => otherCalls.Any(c => c.State == CallState.Incoming) ? CallControlSDK.CallState.ActiveAndIncoming :
                                    otherCalls.Count > 0 ? CallControlSDK.CallState.ActiveAndHeld :
                                    CallControlSDK.CallState.Active,
                CallState.Incoming => otherCalls.Count > 0 ? CallControlSDK.CallState.ActiveAndIncoming :
                                    CallControlSDK.CallState.Incoming,
                CallState.Held => otherCalls.Any(c => c.State == CallState.Active) ? CallControlSDK.CallState.ActiveAndHeld :
                                    CallControlSDK.CallState.Held,
                _ => CallControlSDK.CallState.Idle
            };
        }

        /// <summary>
        /// Re-syncs a plugin's device after its device mapping has changed. It picks one of the
        /// plugin's calls, pushes the combined state for that call to the plugin's controller, and
        /// then asks for the radio link to come up. It does nothing when the plugin has no calls or
        /// no controller.
        /// </summary>
        public void RefreshCallAudioRouting(Guid pluginId)
        {
            lock (lockObject)
            {
                string deviceId = pluginDeviceResolver.GetDeviceIdForPlugin(pluginId);
                logger.LogInformation("RefreshCallAudioRouting() for plugin {PluginName}. New device: '{DeviceId}'", PluginGuid.ToDisplayName(pluginId), deviceId);
                // Calls registered while the plugin had no controller are picked up here, once a
                // controller exists.
                var callIds = callRegistry.GetCallIdsForPlugin(pluginId);
                if (callIds.Count == 0)
                {
                    logger.LogInformation("RefreshCallAudioRouting() no calls found for plugin {PluginName}", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                Result<IDeviceCallController, string> controllerResult =
                    pluginDeviceResolver.GetControllerForPlugin(pluginId);
                if (controllerResult.IsFailure)
                {
                    logger.LogWarning("RefreshCallAudioRouting() - cannot find controller for plugin {PluginName}: {Error}",
                        PluginGuid.ToDisplayName(pluginId), controllerResult.Error);
                    return;
                }

                // Prefer an active call; otherwise pick the last registered
                ICall? bestCall = callRegistry.GetInProgressCallForPlugin(pluginId) ?? callRegistry.FindById(callIds[callIds.Count - 1]);
                if (bestCall != null)
                {
                    var deviceState = ResolveDeviceState(bestCall.Id);
                    logger.LogInformation("RefreshCallAudioRouting() Syncing device for plugin {PluginName} to call {CallId} in state {CallState}, resolved device state: {DeviceState}.",
                        PluginGuid.ToDisplayName(pluginId), bestCall.Id, bestCall.State, deviceState);
                    // Sync runs before the link-up request, so the device is in its call state
                    // when the link command arrives.
                    controllerResult.Value.SyncDeviceToState(deviceState);
                    EnableHeadsetRadioLinkOnCallInProgress(pluginId);
                }
            }
        }

        /// <summary>
        /// Translates a resolved state into the matching controller call. A value not listed here,
        /// such as None or any future member, sends nothing.
        /// </summary>
        private static void ApplyDeviceState(IDeviceCallController controller, CallControlSDK.CallState deviceState)
        {
            switch (deviceState)
            {
                case CallControlSDK.CallState.Active: controller.Active(); break;
                case CallControlSDK.CallState.Held: controller.Held(); break;
                case CallControlSDK.CallState.Idle: controller.Idle(); break;
                case CallControlSDK.CallState.Incoming: controller.Incoming(); break;
                case CallControlSDK.CallState.ActiveAndIncoming: controller.ActiveAndIncoming(); break;
                case CallControlSDK.CallState.ActiveAndHeld: controller.ActiveAndHeld(); break;
                case CallControlSDK.CallState.Outgoing: controller.Outgoing(); break;
            }
        }

        /// <summary>
        /// Counts registered calls from all plugins whose device id matches, ignoring case. An
        /// empty id returns 0, so calls from plugins without a device are never counted. Each
        /// registered call costs one resolver lookup.
        /// </summary>
        private int GetCallCountForDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return 0;
            }

            return callRegistry.GetAll()
                .Count(c => string.Equals(pluginDeviceResolver.GetDeviceIdForPlugin(c.PluginId), deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sends LinkUp when the plugin's device has at least one registered call. Callers run it
        /// after a call is registered or synced, so a plugin with a device normally passes the
        /// check. A plugin with no device id has a count of 0, and nothing is sent.
        /// </summary>
        private void EnableHeadsetRadioLinkOnCallInProgress(Guid pluginId)
        {
            string deviceId = pluginDeviceResolver.GetDeviceIdForPlugin(pluginId);

            // When a plugin has no device id, the count is 0 and the method returns here.
            if (GetCallCountForDevice(deviceId) < 1)
            {
                return;
            }

            Result<IDeviceCallController, string> controllerResult = pluginDeviceResolver.GetControllerForPlugin(pluginId);
            if (controllerResult.IsSuccess)
            {
                logger.LogInformation("EnableHeadsetRadioLinkOnCallInProgress: Call in progress on device {DeviceId}; sending {Command}.",
                        deviceId, InternalCommand.Hid2VoipRoutingLinkUp);
                controllerResult.Value.SendInternalCommand(InternalCommand.Hid2VoipRoutingLinkUp);
            }
        }

        /// <summary>
        /// Called after a call has been removed. The link preference is applied only once the
        /// departing device has no calls left. Example: two calls on the device, one ends, the
        /// count is 1, and nothing is sent.
        /// </summary>
        private void UpdateHeadsetRadioLinkOnIdleCallState(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId) || GetCallCountForDevice(deviceId) != 0)
            {
                return;
            }

            Result<IDeviceCallController, string> controllerResult =
                pluginDeviceResolver.GetControllerForDevice(deviceId);
            if (controllerResult.IsSuccess)
            {
                ApplyRadioLinkPreference(controllerResult.Value, deviceId);
            }
        }

        // Used by both the call-idle and key setting changed paths to apply
        // the radio link preference based on the current setting.
        // Check the live keepLinkUpAlwaysActive field rather than an event parameter 
        // so setting-event, connection Idle callbacks apply the latest setting.
        private void ApplyRadioLinkPreference(IDeviceCallController controller, string deviceId)
        {
            // Example: with "Always Active" set, LinkUp is sent even though the device has no
            // calls; with any other setting, LinkDown is sent.
            InternalCommand command = keepLinkUpAlwaysActive
                    ? InternalCommand.Hid2VoipRoutingLinkUp
                    : InternalCommand.Hid2VoipRoutingLinkDown;
            logger.LogInformation(
                "ApplyRadioLinkPreference: No more calls on device {DeviceId}; Keep Link Up Always Active={AlwaysActive}; sending {Command}.",
                deviceId, keepLinkUpAlwaysActive, command);
            controller.SendInternalCommand(command);
        }

        // Called when the device publishes its "Keep Link Up Always Active" setting.
        // The setting is applied globally across all devices.
        public void HandleKeepLinkUpSettingChanged(string? deviceId, string? value)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                logger.LogWarning("HandleKeepLinkUpSettingChanged: Empty deviceId, ignored.");
                return;
            }

            // Only the exact text "Always Active", compared case-insensitively, turns the setting
            // on. Null or any other text turns it off.
            bool alwaysActive = string.Equals(value, "Always Active", StringComparison.OrdinalIgnoreCase);
            lock (lockObject)
            {
                // The value is only stored; no command is sent to any device here. The new setting
                // takes effect the next time a device runs out of calls or is released. The device
                // id is used only for the empty check and the log.
                keepLinkUpAlwaysActive = alwaysActive;
            }
            logger.LogInformation("HandleKeepLinkUpSettingChanged: Keep Link Up = '{Value}' (AlwaysActive={AlwaysActive}), applied globally. Last reported for device {DeviceId}.",
                value, alwaysActive, deviceId);
        }

        /// <summary>
        /// Removes a call from the registry and re-syncs a device to a call that is still present.
        /// If removal fails, no sync happens. GetCurrent may return a call from another plugin, in
        /// which case that plugin's device is synced instead.
        /// </summary>
        private void RemoveCall(ICall call)
        {
            // When removal fails, the method returns before the final count log.
            if (callRegistry.Remove(call.Id) == false)
            {
                logger.LogError("RemoveCall(): Failed to remove call {CallId} from call list.", call.Id);
                return;
            }
            else
            {
                logger.LogInformation("RemoveCall(): {CallId} removed, type: {CallType}.", call.Id, call.Type);
                // Sync device to the remaining call, preferring any in-progress/active call.
                ICall? activeRemainingCall = callRegistry.GetInProgressCallForPlugin(call.PluginId) ?? callRegistry.GetCurrent();
                if (activeRemainingCall != null)
                {
                    logger.LogInformation("RemoveCall(): Syncing device to new current call {CallId} in state {CallState}.",
                        activeRemainingCall.Id, activeRemainingCall.State);
                    SyncDeviceState(activeRemainingCall);
                }
            }

            logger.LogInformation("RemoveCall(): Number of calls left: {CallCount}.", callRegistry.Count);
        }

        // event from device plugins
        private void OnIncomingCall(Guid pluginId, Guid callId)
        {
            // Rejects an empty id and duplicate ring events. It registers the call even when the
            // plugin has no controller yet, so RefreshCallAudioRouting can sync the device later.
            // An incoming call does not hold the current call and raises no CallControlEvent or
            // InCallStateChanged.
            lock (lockObject)
            {
                logger.LogInformation("OnIncomingCall(): Receiving call #{CallNum}.", callRegistry.Count + 1);
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnIncomingCall(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                if (callRegistry.FindById(callId) != null)
                {
                    logger.LogInformation("OnIncomingCall(): Call {CallId} already exists in registry, ignoring duplicate event.", callId);
                    return;
                }

                ICall? existingCall = callRegistry.GetCurrent();
                if (existingCall != null)
                {
                    logger.LogInformation("OnIncomingCall() New incoming call with current call in: {CurrentCallState} state.", existingCall.State);
                }

                Result<IDeviceCallController, string> controllerResult =
                    pluginDeviceResolver.GetControllerForPlugin(pluginId);
                if (controllerResult.IsFailure)
                {
                    logger.LogInformation("OnIncomingCall() - device for plugin {PluginName} not yet activated; call queued for routing.",
                        PluginGuid.ToDisplayName(pluginId));
                }

                ICall? call = callFactory.CreateIncomingCall(pluginId, callId);
                if (call == null)
                {
                    logger.LogError("OnIncomingCall() - call factory failed to create incoming call for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                callRegistry.Add(call);
                logger.LogInformation("Call {CallId} created, type: {CallType}. Call count: {CallCount}.", call.Id, call.Type, callRegistry.Count);
                // Incoming is applied to whichever call the registry reports as current after the
                // add, and the device state is resolved for that call.
                ICall applyCall = callRegistry.GetCurrent();
                ApplyCallStateChange(applyCall, CallState.Incoming);
            }
        }

        // event from device plugin
        private void OnOutgoingCall(Guid pluginId, Guid callId)
        {
            // Duplicate ids are filtered here, because CreateOutgoingCall does not look the id up
            // itself. Link-up is requested after creation. The in-call events fire only when this
            // is the sole registered call.
            lock (lockObject)
            {
                logger.LogInformation("OnOutgoingCall()");
                if (callRegistry.FindById(callId) != null)
                {
                    logger.LogInformation("OnOutgoingCall(): Call {CallId} already exists in registry, ignoring duplicate event.", callId);
                    return;
                }
                if (CreateOutgoingCall(pluginId, callId) == false)
                {
                    logger.LogError("Failed to create outgoing call.");
                }
                else
                {
                    EnableHeadsetRadioLinkOnCallInProgress(pluginId);
                    // A count of 1 means this call starts an in-call period. When further calls
                    // are added during that period, the events are not raised again.
                    if (callRegistry.Count == 1)
                    {
                        CallInfo callInfo = callRegistry.GetCurrent().GetCallInfo();
                        callInfo.StateName = CallStateName.Outgoing;
                        CallControlEvent?.Invoke(callInfo);
                        InCallStateChanged?.Invoke(true);
                    }
                }
            }
        }

        /// <summary>
        /// Registers an outgoing call and makes it the active one. It also serves
        /// OnCallAcceptedOrDeclined, which uses it to register the accepted call. It returns false
        /// for an empty id or a factory failure, and true otherwise, even when the plugin has no
        /// controller yet.
        /// </summary>
        private bool CreateOutgoingCall(Guid pluginId, Guid callId)
        {
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("CreateOutgoingCall(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return false;
                }

                Result<IDeviceCallController, string> controllerResult =
                    pluginDeviceResolver.GetControllerForPlugin(pluginId);
                if (controllerResult.IsFailure)
                {
                    logger.LogInformation("CreateOutgoingCall() - device for plugin {PluginName} not yet activated; call queued for routing.",
                        PluginGuid.ToDisplayName(pluginId));
                }

                ICall? call = callFactory.CreateOutgoingCall(pluginId, callId);

                if (call == null)
                {
                    logger.LogError("CreateOutgoingCall() - call factory failed to create outgoing call for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                    return false;
                }

                callRegistry.Add(call);
                logger.LogInformation("Call {CallId} created, type: {CallType}. Call count: {CallCount}.", call.Id, call.Type, callRegistry.Count);

                // The other active call is held before Active is applied here, so the new call's
                // resolution sees it as Held. The id check stops a call from holding itself.
                ICall applyCall = callRegistry.GetCurrent();
                ICall? prevActiveCall = callRegistry.GetActiveCall();
                if (prevActiveCall != null && prevActiveCall.Id != applyCall.Id && prevActiveCall.State == CallState.Active)
                {
                    HoldPreviousActiveCall(prevActiveCall, pluginId);
                }
                ApplyCallStateChange(applyCall, CallState.Active);
            }
            return true;
        }

        // event from device plugin
        private void OnEndCallConfirmationShowed(Guid pluginId, Guid callId)
        {
            // Forces the matching call to Active and re-syncs the device. It warns but still
            // proceeds when the call was neither Outgoing nor Active. If the event id is unknown,
            // the plugin's in-progress call is used instead. No other call is held here.
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnEndCallConfirmationShowed(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }
                logger.LogInformation("OnEndCallConfirmationShowed: pluginId: {PluginName}, callId: {CallId}.", PluginGuid.ToDisplayName(pluginId), callId);
                // This event can be received late or there may have been a race condition, 
                // how ever we are still connected and therefore we should double-check
                // (and make sure) the call is switched to active state.
                ICall? call = callRegistry.FindById(callId) ?? callRegistry.GetInProgressCallForPlugin(pluginId);
                if (call == null) // This condition means call is already Idle.
                {
                    logger.LogError("OnEndCallConfirmationShowed() error: No call found for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                if (call.State != CallState.Outgoing && call.State != CallState.Active)
                {
                    logger.LogWarning("OnEndCallConfirmationShowed() Unexpected call state for ending a meeting: {CallState}", call.State);
                }

                // This must be that a call is ending and a meeting is activated through confirmation screen.
                callRegistry.UpdateCallState(call.Id, CallState.Active);
                SyncDeviceState(call);
            }
        }

        // event from device plugin
        private void OnCallAccepted(Guid pluginId, Guid callId)
        {
            // Falls back to the plugin's ringing call, so an accept that reports a different id
            // than the ring still matches. An already-Active call is skipped, which avoids
            // repeated device commands and events. Example: A is active on plugin P1 and B rings
            // on P2; accepting B sends HoldCall to P1, marks A Held and B Active, and a shared
            // device ends up ActiveAndHeld.
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnCallAccepted(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                logger.LogInformation("OnCallAccepted() - pluginId: {PluginName}, callId: {CallId}", PluginGuid.ToDisplayName(pluginId), callId);

                ICall? call = callRegistry.FindById(callId) ?? callRegistry.GetRingingCallForPlugin(pluginId);
                if (call == null)
                {
                    logger.LogError("OnCallAccepted(): No matching call found for callId {CallId} or ringing call for plugin {PluginName}.", callId, PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                if (call.State == CallState.Active)
                {
                    logger.LogInformation("OnCallAccepted(): Call {CallId} is already active, skipping state transition.", call.Id);
                    return;
                }

                if (callRegistry.Count > 1)
                {
                    ICall? previouslyActiveCall = callRegistry.GetActiveCall();
                    if (previouslyActiveCall != null && previouslyActiveCall.Id != call.Id &&
                        previouslyActiveCall.State == CallState.Active)
                    {
                        HoldPreviousActiveCall(previouslyActiveCall, call.PluginId);
                    }
                }

                ApplyCallStateChange(call, CallState.Active);
                EnableHeadsetRadioLinkOnCallInProgress(call.PluginId);
                if (callRegistry.Count == 1)
                {
                    CallInfo callInfo = call.GetCallInfo();
                    callInfo.StateName = CallStateName.Active;
                    CallControlEvent?.Invoke(callInfo);
                    InCallStateChanged?.Invoke(true);
                }
            }
        }

        // event from device plugin
        private void OnCallAcceptedOrDeclined(Guid pluginId, Guid callId)
        {
            // Acts only when more than one call is registered. The plugin's ringing call, or
            // failing that its in-progress call, is ended: Ended idles its device, and RemoveCall
            // re-syncs the device to what remains. A new outgoing call with the event's id is then
            // registered, which holds any other active call and applies Active. With one or no
            // calls, only a log line is written.
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnCallAcceptedOrDeclined(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                logger.LogInformation("OnCallAcceptedOrDeclined() - pluginId: {PluginName}, callId: {CallId}", PluginGuid.ToDisplayName(pluginId), callId);
                if (callRegistry.Count > 1)
                {
                    logger.LogInformation("OnCallAcceptedOrDeclined() - Ending incoming call and recreating ghost (outgoing) call.");

                    ICall? callToEnd = callRegistry.GetRingingCallForPlugin(pluginId) ?? callRegistry.GetInProgressCallForPlugin(pluginId);
                    if (callToEnd == null)
                    {
                        logger.LogError("OnCallAcceptedOrDeclined(): No ringing or active call found for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                        return;
                    }

                    // Apply call ended onAccept. This is done to release the active call on Teams etc.
                    ApplyCallStateChange(callToEnd, CallState.Ended);
                    RemoveCall(callToEnd);

                    // Create a new CallState.Outgoing call to represent the accepted call within the call registry.
                    CreateOutgoingCall(pluginId, callId);
                    logger.LogInformation("OnCallAcceptedOrDeclined() - Finished setting up ghost call.");
                }
                else
                {
                    logger.LogInformation("OnCallAcceptedOrDeclined() - Logic error only acceptable when there are multiple calls.");
                }
            }
        }

        // event from device plugin
        private void OnCallEnded(Guid pluginId, Guid callId)
        {
            // Looks the call up by id, then by the plugin's ringing call, then by its in-progress
            // call. CallInfo and the device id are captured before removal, while the call is
            // still registered. The order is: Ended, remove and re-sync, radio link update, and
            // finally the events, which fire only if the registry is now empty. Example: two calls
            // share a device and one ends; the device idles, is synced to the remaining call, and
            // no events fire.
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnCallEnded(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                logger.LogInformation("OnCallEnded() - pluginId: {PluginName}, callId: {CallId}.", PluginGuid.ToDisplayName(pluginId), callId);

                ICall? call = callRegistry.FindById(callId) ?? callRegistry.GetRingingCallForPlugin(pluginId) ?? callRegistry.GetInProgressCallForPlugin(pluginId);
                if (call != null)
                {
                    CallInfo callInfo = call.GetCallInfo();
                    callInfo.StateName = CallStateName.Ended;
                    string departingDeviceId = pluginDeviceResolver.GetDeviceIdForPlugin(call.PluginId);
                    ApplyCallStateChange(call, CallState.Ended);
                    RemoveCall(call);
                    UpdateHeadsetRadioLinkOnIdleCallState(departingDeviceId);
                    if (callRegistry.Count == 0)
                    {
                        CallControlEvent?.Invoke(callInfo);
                        InCallStateChanged?.Invoke(false);
                    }
                }
                else
                {
                    logger.LogWarning("OnCallEnded() - pluginId: {PluginName}, no active call found. CC started while call is already in progress?", PluginGuid.ToDisplayName(pluginId));
                }
            }
        }

        // event from device plugin
        private void OnCallHeld(Guid pluginId, Guid callId)
        {
            // Falls back to the plugin's active call when the id is unknown. A call already Held
            // returns without device commands. Holding a call never resumes any other call.
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnCallHeld(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                logger.LogInformation("OnCallHeld() - pluginId: {PluginName}, callId: {CallId}.", PluginGuid.ToDisplayName(pluginId), callId);

                ICall? call = callRegistry.FindById(callId) ?? callRegistry.GetActiveCallForPlugin(pluginId);
                if (call == null)
                {
                    logger.LogError("OnCallHeld(): No call found for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                if (call.State == CallState.Held)
                {
                    logger.LogInformation("OnCallHeld(): Call {CallId} is already held, skipping device state change.", call.Id);
                    return;
                }
                ApplyCallStateChange(call, CallState.Held);
            }
        }

        // event from device plugin
        private void OnCallUnHeld(Guid pluginId, Guid callId)
        {
            // Falls back to the plugin's in-progress call. A call already Active is skipped.
            // Otherwise any other active call is held first, so the resumed call resolves against
            // it as Held.
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    logger.LogError("OnCallUnHeld(): Received empty callId for plugin {PluginName}. Ignoring event.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                logger.LogInformation("OnCallUnHeld() - pluginId: {PluginName}, callId: {CallId}.", PluginGuid.ToDisplayName(pluginId), callId);

                ICall? call = callRegistry.FindById(callId) ?? callRegistry.GetInProgressCallForPlugin(pluginId);
                if (call == null)
                {
                    logger.LogError("OnCallUnHeld(): No call found for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                    return;
                }

                if (call.State == CallState.Active)
                {
                    logger.LogInformation("OnCallUnHeld(): Call {CallId} is already active, skipping state transition.", call.Id);
                    return;
                }

                // Hold any call that might be currently active
                ICall? prevActiveCall = callRegistry.GetActiveCall();
                if (prevActiveCall != null && prevActiveCall.Id != call.Id && prevActiveCall.State == CallState.Active)
                {
                    HoldPreviousActiveCall(prevActiveCall, call.PluginId);
                }
                ApplyCallStateChange(call, CallState.Active);
            }
        }

        // This plugin event is fired when mute is set by user or another control panel.
        private void OnPluginCallMuted(Guid pluginId)
        {
            // The lock serialises mute handling with call state changes. The mute work itself
            // happens in UpdateMuteState.
            lock (lockObject)
            {
                logger.LogInformation("OnPluginCallMuted() - pluginId: {PluginName}, updating mute state.", PluginGuid.ToDisplayName(pluginId));
                UpdateMuteState(pluginId, true);
            }
        }

        // This plugin event is fired when mute is set by user or another control panel.
        private void OnPluginCallUnmuted(Guid pluginId)
        {
            // Same path as OnPluginCallMuted, with the flag set to false.
            lock (lockObject)
            {
                logger.LogInformation("OnPluginCallUnmuted() - pluginId: {PluginName}, updating mute state.", PluginGuid.ToDisplayName(pluginId));
                UpdateMuteState(pluginId, false);
            }
        }

        /// <summary>
        /// Mute reaches the device only while the plugin has an in-progress call and a controller;
        /// otherwise only a warning is logged. DeviceMuteStateChanged receives the plugin's device
        /// id, or an empty string when there is none. Exceptions are caught and logged, including
        /// any thrown by DeviceMuteStateChanged subscribers.
        /// </summary>
        private void UpdateMuteState(Guid pluginGuid, bool isMuted)
        {
            try
            {
                logger.LogInformation("Update mute state for {PluginName}: {IsMuted}", PluginGuid.ToDisplayName(pluginGuid), isMuted);
                // Prefer any in-progress call (Set Mute only applies when there is an active call).
                ICall? call = callRegistry.GetInProgressCallForPlugin(pluginGuid);
                if (call == null)
                {
                    logger.LogWarning("UpdateMuteState() - no in-progress call found for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginGuid));
                    return;
                }

                Result<IDeviceCallController, string> controllerResult =
                    pluginDeviceResolver.GetControllerForPlugin(pluginGuid);
                if (controllerResult.IsFailure)
                {
                    logger.LogWarning("UpdateMuteState() - cannot find controller for plugin {PluginName}: {Error}",
                        PluginGuid.ToDisplayName(pluginGuid), controllerResult.Error);
                    return;
                }
                if (isMuted)
                {
                    controllerResult.Value.Muted();
                    DeviceMuteStateChanged?.Invoke(pluginDeviceResolver.GetDeviceIdForPlugin(pluginGuid) ?? String.Empty, true);
                }
                else
                {
                    controllerResult.Value.Unmuted();
                    DeviceMuteStateChanged?.Invoke(pluginDeviceResolver.GetDeviceIdForPlugin(pluginGuid) ?? String.Empty, false);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "UpdateMuteState() failed for plugin {PluginName}", PluginGuid.ToDisplayName(pluginGuid));
            }
        }

        /// <summary>
        /// Takes the plugin's call id list once, then ends each call through OnCallEnded, which
        /// re-enters the lock on the same thread. Each pass removes one call and updates the radio
        /// link. The in-call events fire only after the last call in the registry is gone. A thrown
        /// exception, including one from an event subscriber, stops the loop and is logged.
        /// </summary>
        private void OnPluginEndAllCalls(Guid pluginId)
        {
            try
            {
                lock (lockObject)
                {
                    IReadOnlyList<Guid> callIds = callRegistry.GetCallIdsForPlugin(pluginId);

                    foreach (Guid callIdToEnd in callIds)
                    {
                        OnCallEnded(pluginId, callIdToEnd);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "OnPluginEndAllCalls(): Exception");
            }
        }

        /// <summary>
        /// Exchange returns the previous value, so only the first call sees 0 and unsubscribes;
        /// every later call returns at once. Subscribers to this class's own events are not
        /// cleared.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return;
            }
            UnsubscribeFromPluginEvents();
            UnsubscribeFromDeviceEvents();
        }

        /// <summary>
        /// Accepts "Hold" or "Resume", compared case-insensitively. It chooses the first Active or
        /// Held call on the device with that id and asks the owning plugin to hold or resume it.
        /// The registry is not changed here; the plugin's CallHeld or CallResumed event updates it.
        /// </summary>
        public void HandleQuickDisconnectHoldResume(string deviceId, string action)
        {
            if (String.IsNullOrWhiteSpace(action))
            {
                logger.LogWarning("HandleQuickDisconnectHoldResume: Empty action for device {DeviceId}, ignored.", deviceId);
                return;
            }

            bool isHoldAction = string.Equals(action, "Hold", StringComparison.OrdinalIgnoreCase);
            bool isResumeAction = string.Equals(action, "Resume", StringComparison.OrdinalIgnoreCase);
            if (!isHoldAction && !isResumeAction)
            {
                logger.LogWarning("HandleQuickDisconnectHoldResume: Unknown action '{Action}' for device {DeviceId}, ignored.", action, deviceId);
                return;
            }

            ICall? eligibleCallToRequestHold = null;
            lock (lockObject)
            {
                // Find which call is in progress on the device: 
                List<ICall> callsOnDevice = callRegistry.GetAll()
                    .Where(c => string.Equals(pluginDeviceResolver.GetDeviceIdForPlugin(c.PluginId), deviceId, 
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (callsOnDevice.Count == 0)
                {
                    logger.LogWarning("HandleQuickDisconnectHoldResume: No calls found for device {DeviceId}.", deviceId);
                    return;
                }

                if (isHoldAction)
                {
                    // Hold the active call
                    eligibleCallToRequestHold = callsOnDevice.FirstOrDefault(c => c.State == CallState.Active);
                    if (eligibleCallToRequestHold == null)
                    {
                        logger.LogWarning("HandleQuickDisconnectHoldResume: No active call to hold for device {DeviceId}.", deviceId);
                        return;
                    }
                    logger.LogInformation("HandleQuickDisconnectHoldResume: Holding call {CallId} on plugin {PluginName} for device {DeviceId}.",
                        eligibleCallToRequestHold.Id, PluginGuid.ToDisplayName(eligibleCallToRequestHold.PluginId), deviceId);
                }
                else
                {
                    eligibleCallToRequestHold = callsOnDevice.FirstOrDefault(c => c.State == CallState.Held);
                    if (eligibleCallToRequestHold == null)
                    {
                        logger.LogWarning("HandleQuickDisconnectHoldResume: No held call to resume for device {DeviceId}.", deviceId);
                        return;
                    }
                    logger.LogInformation("HandleQuickDisconnectHoldResume: Resuming call {CallId} on plugin {PluginName} for device {DeviceId}.",
                        eligibleCallToRequestHold.Id, PluginGuid.ToDisplayName(eligibleCallToRequestHold.PluginId), deviceId);
                }
            }
            // Forward outside lock — matches the pattern used by OnDeviceHoldRequested and friends, so a 
            // slow/blocked plugin command path can't stall the CallManager. Do not call the device directly 
            // like the Flash command as then the software Hold/Resume buttons in the plugins will be out of sync.
            if (isHoldAction)
            {
                // eligibleCallToRequestHold is non-null here, because every path that left it null
                // returned inside the lock.
                softphonesCommands.HoldCall(eligibleCallToRequestHold.PluginId, eligibleCallToRequestHold.Id);
            }
            else
            {
                softphonesCommands.ResumeCall(eligibleCallToRequestHold.PluginId, eligibleCallToRequestHold.Id);
            }
        }
    }
}
