using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CallControl.Softphones;

namespace CallControl.Plugin.Teams
{
    /// <summary>
    /// Microsoft Teams plugin with basic telephony functions.
    /// </summary>
    public class TeamsPlugin : BaseSoftphonePlugin, IDisposable
    {
        private readonly ILogger<TeamsPlugin> logger;
        private readonly ITeamsApi teamsApi;
        private readonly IPluginCallTracker<int> callTracker;

        /// <summary>
        /// Source of tracker keys. It is only advanced with Interlocked.Increment, so the first
        /// call gets id 1.
        /// </summary>
        private int nextCallId;

        private string activeDeviceId = string.Empty;
        private readonly object activeDeviceLock = new object();
        /// <summary>
        /// Ringing, InCall, OnHold and Muted flags. They change only on Teams events or reset, and
        /// they gate every outgoing command.
        /// </summary>
        private readonly CallStateInfo callState = new CallStateInfo();

        /// <summary>
        /// Constructor.
        /// </summary>
        public TeamsPlugin(ILogger<TeamsPlugin> logger,
            Guid pluginGuid, PluginId pluginId, string pluginName, ITeamsApi teamsApi) : base(pluginGuid, pluginId, pluginName)
        {
            this.logger = logger;
            this.teamsApi = teamsApi;
            callTracker = new PluginCallTracker<int>(logger);
        }

        /// <summary>
        /// Dispose resources.
        /// </summary>
        public override void Dispose()
        {
            logger.LogInformation("Disposing Microsoft Teams plugin.");

            // Unsubscribe first so no Teams event reaches this instance while the device and call
            // state are being reset.
            teamsApi.teamsEvent -= OnTeamsEvent;
            
            ResetActiveDeviceInternal();
        }

        /// <summary>
        /// Gets the version number of the plugin.
        /// </summary>
        public override string PluginVersion { get => "1.0.0"; }

        /// <summary>
        /// Initializes the Microsoft Teams plugin. Returns false if it fails.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                logger.LogInformation("Initializing Microsoft Teams plugin.");

                // The device is requested before subscribing. If that throws, no handler is
                // attached and false is returned. Events that arrive before a device is set are
                // dropped by OnTeamsEvent anyway.
                OnActiveDeviceRequested();

                teamsApi.teamsEvent += OnTeamsEvent;
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Initialize() Exception in Teams plugin initialization");
            }

            return false;
        }

        /// <summary>
        /// Reset the active Microsoft Teams device.
        /// </summary>
        public override void ResetActiveDevice()
        {
            ResetActiveDeviceInternal();

            // Clear the current device, then ask for a new one.
            OnActiveDeviceRequested();
        }

        internal void ResetActiveDeviceInternal()
        {
            try
            {
                string deviceId;
                // The id is swapped out under the lock, but OnDeviceReset and the clearing run
                // outside it, so handlers raised there never run while holding the lock. With no
                // device set, call state and tracker are left as they are.
                lock (activeDeviceLock)
                {
                    if (string.IsNullOrEmpty(activeDeviceId))
                    {
                        logger.LogWarning("ResetActiveDeviceInternal() Microsoft Teams plugin has no active device set!");
                        return;
                    }

                    deviceId = activeDeviceId;
                    activeDeviceId = string.Empty;
                }

                logger.LogInformation("ResetActiveDeviceInternal() Microsoft Teams plugin reset active device");

                OnDeviceReset(deviceId);

                callState.Reset();
                callTracker.Clear();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ResetActiveDeviceInternal() Exception thrown!");
            }
        }

        /// <summary>
        /// Answers a call with the Microsoft Teams app.
        /// </summary>
        public override void SendAnswerCallRequest(Guid callId)
        {
            // callId is not used. Commands go to the active device and are gated only by the
            // tracked flags, so a request in the wrong state does nothing.
            try
            {
                //Answer call only if ringing
                if (callState.Ringing)
                {
                    SendTeamsCommand(TeamsCommand.HookOff);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendAnswerCallRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Ends an active call with the Microsoft Teams app.
        /// </summary>
        public override void SendEndCallRequest(Guid callId)
        {
            try
            {
                //Can only end if in call - not on hold
                if (callState.InCall && callState.OnHold == false)
                {
                    SendTeamsCommand(TeamsCommand.HookOn);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendEndCallRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Flash a held call with the Microsoft Teams app.
        /// </summary>
        public override void SendFlashRequest(Guid callId)
        {
            try
            {
                //Flash only if already in call - send hold command
                if (callState.InCall)
                {
                    // Unlike hold and resume, this checks only InCall, so Flash toggles hold in
                    // either direction.
                    SendTeamsCommand(TeamsCommand.Flash);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendFlashRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Puts a call on hold with the Microsoft Teams app.
        /// </summary>
        public override void SendHoldCallRequest(Guid callId)
        {
            try
            {
                //Can only put on hold if in call - not on hold already
                if (callState.InCall && callState.OnHold == false)
                {
                    // Hold, resume and flash all send Flash, which toggles hold in Teams. The
                    // state checks decide which direction is meant.
                    SendTeamsCommand(TeamsCommand.Flash);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendHoldCallRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Rejects a call with the Microsoft Teams app.
        /// </summary>
        /// <param name="callId"></param>
        public override void SendRejectCallRequest(Guid callId)
        {
            try
            {
                //Reject call only if ringing
                if (callState.Ringing)
                {
                    SendTeamsCommand(TeamsCommand.Reject);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendRejectCallRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Resumes an on hold call with the Microsoft Teams app.
        /// </summary>
        public override void SendResumeCallRequest(Guid callId)
        {
            try
            {
                //Resume only if on hold
                if (callState.InCall && callState.OnHold)
                {
                    SendTeamsCommand(TeamsCommand.Flash); // Send Hold ON to toggle on resume
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendResumeCallRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Mute/Unmute Audio. Only raises the mute events, as the command itself is executed by the Teams app.
        /// </summary>
        public override void SendSetMuteRequest(bool isMute)
        {
            try
            {
                // No command is sent and callState.Muted is not touched here. The flag follows
                // MuteOn and MuteOff events from Teams only.
                logger.LogInformation("Microsoft Teams plugin set mute to {MuteState}.", isMute);

                //Only fire mute events as Teams will return a plugin state message

                if (isMute == true)
                {
                    OnCallMuted();
                }
                else
                {
                    OnCallUnmuted();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendSetMuteRequest() Exception thrown!");
            }
        }

        /// <summary>
        /// Sets the current Microsoft Teams device.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public override bool SetActiveDevice(SoftphoneActiveDeviceInfo dev)
        {
            try
            {
                lock (activeDeviceLock)
                {
                    // The same id in different case counts as already set and returns true. A
                    // different id replaces the old one without resetting call state. A null dev
                    // throws inside the try and returns false.
                    if (!string.IsNullOrEmpty(activeDeviceId) &&
                        string.Equals(activeDeviceId, dev.DeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogWarning("SetActiveDevice() Microsoft Teams plugin already has set the same device!");
                        return true;
                    }

                    logger.LogInformation("SetActiveDevice() Microsoft Teams plugin set new active device {DeviceName}", dev.DeviceName);

                    activeDeviceId = dev.DeviceId;
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SetActiveDevice() Exception thrown!");
            }

            return false;
        }

        private void SendTeamsCommand(TeamsCommand command)
        {
            try
            {
                logger.LogInformation("App --> Teams command: {Command}", command);

                // Copy the id under the lock and call the API outside it, so the lock is not held
                // during SendCommand.
                string activeDeviceSnapshot;
                lock (activeDeviceLock)
                {
                    if (string.IsNullOrEmpty(activeDeviceId))
                    {
                        logger.LogWarning("SendTeamsCommand() Microsoft Teams plugin has no active device set!");
                        return;
                    }

                    activeDeviceSnapshot = activeDeviceId;
                }

                teamsApi.SendCommand(activeDeviceSnapshot, command);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SendTeamsCommand() Exception thrown!");
            }
        }

        private void OnTeamsEvent(string deviceId, TeamsEvent teamsEvent)
        {
            try
            {
                lock (activeDeviceLock)
                {
                    // Events are dropped when no device is set or when they are for another
                    // device. The comparison ignores case, matching SetActiveDevice.
                    if (string.IsNullOrEmpty(activeDeviceId))
                    {
                        logger.LogWarning("OnTeamsEvent() Microsoft Teams plugin has no active device set!");
                        return;
                    }

                    if (string.Compare(activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        logger.LogWarning("OnTeamsEvent() Received Teams event for different device : {DeviceId}, current active device {ActiveDeviceId}", deviceId, activeDeviceId);
                        return;
                    }
                }

                logger.LogInformation("Teams --> App event: {TeamsEvent} for deviceId {DeviceId}", teamsEvent, deviceId);

                // Event values not listed below fall through and are ignored.
                switch (teamsEvent)
                {
                    case TeamsEvent.HookOff:
                        OnTeamsHookOff();
                        return;

                    case TeamsEvent.HookOn:
                        OnTeamsHookOn();
                        return;

                    case TeamsEvent.RingOn:
                        OnTeamsRingOn();
                        return;

                    case TeamsEvent.RingOff:
                        OnTeamsRingOff();
                        return;

                    case TeamsEvent.HoldOn:
                        OnTeamsHoldOn();
                        return;

                    case TeamsEvent.HoldOff:
                        OnTeamsHoldOff();
                        return;

                    case TeamsEvent.MuteOn:
                        OnTeamsMuteOn();
                        return;

                    case TeamsEvent.MuteOff:
                        OnTeamsMuteOff();
                        return;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OnTeamsEvent() Exception thrown!");
            }
        }

        //////////// Event Handlers


        private void OnTeamsHookOff()
        {
            //check if ringing
            if (callState.Ringing)
            {
                //if so update call state for ringing off - and answer call and raise on answer event
                callState.Ringing = false;
                // HookOff while ringing means the incoming call was answered. If the tracker is
                // empty, the flags still move to InCall but no event is raised.
                callState.OnHold = false;
                callState.InCall = true;

                var existing = callTracker.GetLastAddedCall();
                if (existing != null)
                {
                    // track call answered
                    OnCallAccepted(existing.CallGuid);
                    return;
                }
            }
            //If not ringing and not in call
            else
            {
                // HookOff while already in a call is ignored. Otherwise it starts an outgoing
                // call, which gets a new id and is reported as started but not yet established.
                if (!callState.InCall)
                {
                    // track outgoing call in call
                    callState.Ringing = false;
                    callState.OnHold = false;
                    callState.InCall = true;
                    var callIdOut = System.Threading.Interlocked.Increment(ref nextCallId);
                    var callOut = callTracker.RegisterCall(callIdOut);

                    OnOutgoingCallStarted(callOut.CallGuid); // Call started but not established

                    return;
                }
            }
        }

        private void OnTeamsHookOn()
        {
            // Can only end call if in call and is not on hold
            if (callState.InCall && !callState.OnHold)
            {
                //update call state as call is ended
                callState.Reset();

                // Listeners are told before the tracker is emptied.
                OnAllCallsEnded();
                callTracker.Clear();
            }
        }

        private void OnTeamsRingOn()
        {
            // Check if ringing
            if (!callState.Ringing)
            {
                //If not, track incoming call as ringing
                callState.Ringing = true;
                var callId = System.Threading.Interlocked.Increment(ref nextCallId);
                var teamsCall = callTracker.RegisterCall(callId);

                OnIncomingCallRinging(teamsCall.CallGuid);
            }
        }

        private void OnTeamsRingOff()
        {
            //Rejected call
            if (callState.Ringing && callState.InCall == false && callState.OnHold == false)
            {
                logger.LogInformation("Call is rejected - end all calls!");

                callState.Reset();

                OnAllCallsEnded();
                callTracker.Clear();
            }
        }

        private void OnTeamsHoldOn()
        {
            //Check if in call, if set as on hold
            if(callState.InCall)
            {
                // Not guarded by OnHold, so a repeated HoldOn raises OnCallHeld again.
                callState.OnHold = true;

                var existing = callTracker.GetLastAddedCall();
                if (existing != null)
                {
                    OnCallHeld(existing.CallGuid);
                }
            }
        }

        private void OnTeamsHoldOff()
        {
            //Check is in call and currently on hold, if so take off hold
            if (callState.InCall && callState.OnHold)
            {
                //update state
                callState.Ringing = false;
                callState.OnHold = false;
                callState.InCall = true;

                var existing = callTracker.GetLastAddedCall();
                if (existing != null)
                {
                    // track call resumed
                    OnCallResumed(existing.CallGuid);
                }
            }
        }

        private async void OnTeamsMuteOn()
        {
            // Track mute on
            if (!callState.Muted)
            {
                // track mute on
                callState.Muted = true;

                // The handler runs on a thread-pool thread, off the Teams callback.
                // TeamsMuteEventHandler must catch everything, because an exception escaping this
                // async void method is not seen by OnTeamsEvent's catch.
                await Task.Run(() =>
                {
                    TeamsMuteEventHandler(true);
                });
            }
        }

        private async void OnTeamsMuteOff()
        {
            //Track mute off
            if (callState.Muted)
            {
                //track mute off
                callState.Muted = false;

                await Task.Run(() =>
                {
                    TeamsMuteEventHandler(false);
                });
            }
        }

        private void TeamsMuteEventHandler(bool isMuted)
        {
            try
            {
                if (isMuted)
                {
                    OnCallMuted();
                }
                else
                {
                    OnCallUnmuted();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "TeamsMuteEventHandler() Exception thrown!");
            }
        }
    }
}
