using CallControl.Utilities.Event;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Zoom;

using CallControl.Softphones;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Zoom Plugin Class.
/// </summary>
/// <remarks>
/// Plugin for Zoom softphone integration.
/// </remarks>
public class ZoomPlugin : BaseSoftphonePlugin, IDisposable
{
    private const int WaitAudioResponseQueueToBecomeReady = 5000;
    private readonly IZoomSdkDll zoomDll;

    private AudioCallBack? zoomAudioCallback;

    private readonly ILogger<ZoomPlugin> logger;
    private bool isSDKChannelEnabled;

    private readonly AsyncSequentialEventProcessor<(AudioResponseData, ZoomEventSource)> zoomEventProcessor;
    private readonly bool ownsZoomEventProcessor;
    private readonly ZoomCallStateMachine zoomCallStateMachine;
    private readonly IPluginCallTracker<int> callTracker;


    private int nextCallId;

    private readonly object muteUnmuteSyncLock = new();

    // Serializes state-machine event processing with native SDK register / unregister
    // operations, so that events posted to the zoomEventProcessor do not race with
    // enabling or disabling the SDK channel.
    // Always acquire this lock BEFORE backOffLock when both are needed.
    private readonly object sdkChannelLock = new();

    // Dedicated lock for backoffQueue and processingActive.
    // Held only briefly during queue manipulation, never across long operations.
    private readonly object backOffLock = new();
    /// <summary>
    /// Entries are taken in order, and their delays run one after another, not side by side. A
    /// queued HOLD (1000 ms) followed by an UNHOLD (1000 ms) therefore posts the synthetic UNHOLD
    /// about 2000 ms after both were scheduled.
    /// </summary>
    private readonly List<(ZoomAudioCmdData cmd, long delay)> backOffQueue = [];
    private Task? backOffProcessingTask;
    private bool backOffProcessingActive;
    private CancellationTokenSource? backOffProcessingCts;
    // Entry taken off backOffQueue that the loop is currently waiting on, and whether it was canceled meanwhile.
    private ZoomAudioCmdData? backOffInFlightCmd;
    private bool backOffInFlightCancelled;

    // How long Dispose() waits for the backoff task to finish before giving up.
    private const int BackgroundTaskShutdownTimeoutSeconds = 5;

    // Zoom API documentation, section 4.2.4
    // After the Hook On event occurs, the Zoom platform will not allow the platform to enter a new state until 2s have passed.
    private const int HookOnBackOff = 2000;
    // Zoom API documentation, section 4.2.8
    // After this Hold event occurs, the Zoom platform will not allow the platform to exit HOLD for at least 1s.
    private const int HoldBackOff = 1000;
    // After the unhold event occurs, the Zoom platform will not allow the platform to enter HOLD for at least 1s.
    private const int UnHoldBackOff = 1000;
    // Back off time when the EndCall is triggered and the User does not show the End Call Confirmation Dialog.
    private const int HookOffBackOff = 500;

    /// <summary>
    /// Creates the Zoom plugin.
    /// </summary>
    /// <param name="loggerFactory"> the factory to use for creating loggers.</param>
    /// <param name="pluginGuid">the GUID identify the plugin.</param>
    /// <param name="pluginId">Plugin Id.</param>
    /// <param name="pluginName">Plugin Name.</param>
    /// <param name="zoomDll">Zoom Dll.</param>
    public ZoomPlugin(
        ILoggerFactory loggerFactory,
        Guid pluginGuid,
        PluginId pluginId,
        string pluginName,
        IZoomSdkDll zoomDll)
        : this(loggerFactory, pluginGuid, pluginId, pluginName, zoomDll, null)
    {
    }

    /// <summary>
    /// Creates the Zoom plugin.
    /// </summary>
    /// <param name="loggerFactory"> the factory to use for creating loggers.</param>
    /// <param name="pluginGuid">the GUID identify the plugin.</param>
    /// <param name="pluginId">Plugin Id.</param>
    /// <param name="pluginName">Plugin Name.</param>
    /// <param name="zoomDll">Zoom Dll.</param>
    /// <param name="zoomEventProcessor">Event processor.</param>
    internal ZoomPlugin(
        ILoggerFactory loggerFactory,
        Guid pluginGuid,
        PluginId pluginId,
        string pluginName,
        IZoomSdkDll zoomDll,
        AsyncSequentialEventProcessor<(AudioResponseData responseData, ZoomEventSource eventSource)>? zoomEventProcessor)
        : base(pluginGuid, pluginId, pluginName)
    {
        logger = loggerFactory.CreateLogger<ZoomPlugin>();
        // A null DLL wrapper falls back to a new ZoomSdkDll.
        this.zoomDll = zoomDll ?? new ZoomSdkDll();
        // Ownership is fixed at construction. When a processor is passed in, this plugin never
        // disposes it.
        ownsZoomEventProcessor = zoomEventProcessor == null;
        this.zoomEventProcessor = zoomEventProcessor ?? new AsyncSequentialEventProcessor<(AudioResponseData, ZoomEventSource)>(
                        "ZoomEventsProcessor",
                        ProcessZoomEvent,
                        loggerFactory.CreateLogger<AsyncSequentialEventProcessor<(AudioResponseData, ZoomEventSource)>>());
        zoomCallStateMachine = new ZoomCallStateMachine(loggerFactory);
        callTracker = new PluginCallTracker<int>(logger);
    }

    /// <summary>
    /// Gets the version of the plugin.
    /// </summary>
    /// <remarks>
    /// The version is defined in the plugin's manifest file.
    /// Overriding this property is optional. 
    /// If it is overridden, the overriding property will be used instead of the manifest's version.
    /// </remarks>
    public override string? PluginVersion
    {
        get
        {
            try
            {
                // The version is the four fields joined as major.minor.patch.build. Any SDK error
                // or exception yields an empty string, never null.
                ZoomClientVersion clientVer = new()
                {
                    dwVerMajor = 0,
                    dwVerMinor = 0,
                    dwPatchLevel = 0,
                    dwVerBuild = 0
                };
                var zoomSdkErrorCode = zoomDll.GetZoomClientVersion(ref clientVer);
                if (zoomSdkErrorCode == ZoomSdkErrorCode.ZoomSdkErrorCode_Success)
                {
                    var version = clientVer.dwVerMajor + "." + clientVer.dwVerMinor + "." + clientVer.dwPatchLevel + "." + clientVer.dwVerBuild;
                    return version;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "GetVersion failed.");
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Initialize the Zoom plugin.
    /// </summary>
    /// <returns></returns>
    public override bool Initialize()
    {
        try
        {
            bool rc;
            // Enabling runs under sdkChannelLock, like disabling in Dispose, so it never
            // interleaves with callback or backoff posting.
            lock (sdkChannelLock)
            {
                rc = SetSdkEnable();
            }

            return rc;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Initialize failed.");
        }
        return false;
    }

    /// <summary>
    /// Set the zoom device for a Zoom client.
    /// </summary>
    /// <param name="device">the device to set as the primary audio device.</param>
    /// <remarks>
    /// Because Zoom is an external piece of software and can be run externally to a plugin,
    /// the assumption is that the developer is setting the audio device properly at the Operating System level
    /// either through a plugin or through any other method available.
    /// </remarks>
    /// <returns></returns>
    public override bool SetActiveDevice(SoftphoneActiveDeviceInfo device)
    {
        try
        {
            string deviceName = device.DeviceName!;
            // A null name is handled here as well, despite the null-forgiving operator above.
            if (string.IsNullOrEmpty(deviceName))
            {
                logger.LogWarning("SetActiveDevice(): device name is empty.");
                return false;
            }

            var iRc = zoomDll.SetAudioDeviceV2(deviceName, "", "", "");
            if (!iRc)
            {
                logger.LogError("--> SetAudioDeviceV2({@deviceName}) FAILED", deviceName);
                return false;
            }

            logger.LogInformation("Zoom command: --> SetAudioDeviceV2({@deviceName}) called successfully.", deviceName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetActiveDevice(): exception occurred.");
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public override void ResetActiveDevice()
    {
        // Nothing is sent to Zoom here; the new device is reported when the SelectDevice event
        // arrives.
        logger.LogInformation("ResetActiveDevice called. Waiting for Zoom to send SelectDevice for the new device.");
    }

    /// <summary>
    /// Send a request to mute the call.
    /// </summary>
    /// <param name="isMute">mute or unmute.</param>
    public override void SendSetMuteRequest(bool isMute)
    {
        logger.LogInformation("Sending Zoom command: --> {MuteUnmute} ", isMute ? "MUTE" : "UNMUTE");

        try
        {
            if (isMute == true)
            {
                // For mute and unmute, SetAudioCmd is called only when the state machine accepts
                // the command.
                var registerCommmand = zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_MUTE);

                if (registerCommmand)
                {
                    var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_MUTE);
                }
            }
            else
            {
                var registerCommmand = zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNMUTE);

                if (registerCommmand)
                {
                    var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_UNMUTE);
                }
            }

            logger.LogInformation("Sent Zoom command: --> {MuteUnmute}", isMute ? "MUTE" : "UNMUTE");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendSetMuteRequest() exception occurred.");
        }
    }

    /// <summary>
    /// Send an answer-call request to the softphone.
    /// </summary>
    /// <param name="callId">the call identifier.</param>
    public override void SendAnswerCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("Zoom command: --> HOOK_OFF");
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
            var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendAnswerCallRequest() exception occurred.");
        }
    }

    /// <summary>
    /// Send an end-call request to the softphone.
    /// </summary>
    /// <param name="callId">the call identifier.</param>
    public override void SendEndCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("SendEndCallRequest({@callId}): Zoom command: --> HOOK_ON", callId);
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            // This schedules a synthetic HOOK_ON after 2000 ms, matching the interval during which
            // Zoom refuses a new state after hook on.
            ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_HOOK_ON, HookOnBackOff);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendEndCallRequest() exception occurred.");
        }
    }

    /// <summary>
    /// Send a hold-call request to the softphone.
    /// </summary>
    /// <param name="callId">the call identifier.</param>
    public override void SendHoldCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("Zoom command: --> HOLD");
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOLD);
            var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOLD);
            // This schedules a synthetic HOLD after 1000 ms, matching the minimum time Zoom keeps
            // the call on hold.
            ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_HOLD, HoldBackOff);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendHoldCallRequest() exception occurred.");
        }
    }

    /// <summary>
    /// Send a flash request to the softphone.
    /// </summary>
    /// <param name="callId">the call identifier.</param>
    public override void SendFlashRequest(Guid callId)
    {
        // Zoom Does not support Flash, this functionality is hooked into Call Manager.
        logger.LogDebug("SendFlashRequest() not supported by Zoom, handled by CallManager.");
    }

    /// <summary>
    /// Send a reject-call request to the softphone.
    /// </summary>
    /// <param name="callId">the call identifier.</param>
    public override void SendRejectCallRequest(Guid callId)
    {
        try
        {
            // this will be a hook-on. Zoom does not support a REJECT command
            logger.LogInformation("SendRejectCallRequest({@callId}): Zoom command: --> HOOK_ON", callId);
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendRejectCallRequest() exception occurred.");
        }
    }

    /// <summary>
    /// Send a resume-call request to the softphone.
    /// </summary>
    /// <param name="callId"></param>
    public override void SendResumeCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("Zoom command: --> UNHOLD");
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNHOLD);
            var errorCode = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_UNHOLD);
            // This schedules a synthetic UNHOLD after 1000 ms, matching the minimum time before
            // Zoom allows HOLD again.
            ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_UNHOLD, UnHoldBackOff);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendResumeCallRequest() exception occurred.");
        }
    }

    /// <summary>
    /// Request the name of the device being used by Zoom.
    /// </summary>
    private void SendGetDeviceName()
    {
        try
        {
            logger.LogInformation("Zoom command: --> ZoomAudio_GETDEVNAME");
            var e = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_GETDEVNAME);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SendGetDeviceName() exception occurred.");
        }
    }

    /// <summary>
    /// Schedules a synthetic Zoom event to be processed after a delay.
    /// </summary>
    /// <param name="cmd">the command to back off on.</param>
    /// <param name="Ts">the delay in milliseconds.</param>
    /// <returns></returns>
    public bool ScheduleBackOffEvent(ZoomAudioCmdData cmd, long Ts)
    {
        try
        {
            // A token exists only after SetSdkEnable has registered successfully, so before that,
            // after Dispose, or after a failed enable, nothing is queued and false is returned.
            if (backOffProcessingCts == null || backOffProcessingCts.IsCancellationRequested)
            {
                logger.LogWarning("ScheduleBackOffEvent({cmd}): audio processing token not available or canceled.", cmd);
                return false;
            }
            // The channel flag is set only after the audio callback is installed. Backoffs
            // requested between creating the token and setting the flag are rejected here.
            if (!isSDKChannelEnabled)
            {
                logger.LogWarning("ScheduleBackOffEvent({cmd}): SDK channel not enabled.", cmd);
                return false;
            }

            // Clamp negative delays to 0 on entry, so that Task.Delay() is never
            // called with a negative value; all downstream math gets to assume Ts >= 0.
            if (Ts < 0L)
            {
                Ts = 0L;
            }

            lock (backOffLock)
            {
                // Always enqueue the command. If the background task has already exited
                // we start a fresh one; if it's still running it will pick this entry up
                // on its next loop iteration.
                backOffQueue.Add((cmd, Ts));

                if (!backOffProcessingActive)
                {
                    backOffProcessingActive = true;
                    // The loop is started only when none is active, so at most one loop drains the
                    // queue at a time.
                    backOffProcessingTask = Task.Run(() => BackOffProcessingLoop(backOffProcessingCts.Token));
                }
            }
            logger.LogInformation("Scheduled backoff command {cmd} with delay {delay}ms.", cmd, Ts);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ScheduleBackOffEvent({cmd}) failed.", cmd);
        }
        return false;
    }

    private async Task BackOffProcessingLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                (ZoomAudioCmdData cmd, long delay) next;
                lock (backOffLock)
                {
                    if (backOffQueue.Count == 0)
                    {
                        // The flag is cleared under the same lock that ScheduleBackOffEvent holds
                        // while adding. Any entry added after this check sees the loop as inactive
                        // and starts a new task, so no entry is left in the queue with no loop to
                        // take it.
                        backOffProcessingActive = false; // Mark it inactive BEFORE exiting the lock
                        return;
                    }
                    next = backOffQueue[0];
                    backOffQueue.RemoveAt(0);
                    // The entry has left the queue but is not yet posted. Recording it here lets
                    // CancelLastBackoffEvent still stop it during its delay. The cancel flag is
                    // reset for each new entry, so a cancel aimed at an earlier entry does not
                    // carry over.
                    backOffInFlightCmd = next.cmd;
                    backOffInFlightCancelled = false;
                }

                // Guard against negative or out-of-range delay values. .NET's Task.Delay(int)
                // throws ArgumentOutOfRangeException for anything outside [-1, Int32.MaxValue],
                // which would kill this loop and leave all remaining queued commands stalled.
                long delayMs = next.delay < 0 ? 0 : next.delay;
                // Delays above int.MaxValue are cut to 2,147,483,647 ms, about 24.8 days, so the
                // cast below cannot overflow.
                if (delayMs > int.MaxValue)
                {
                    delayMs = int.MaxValue;
                }
                logger.LogInformation("BackOffProcessingLoop: waiting {delay}ms for command {cmd}.", delayMs, next.cmd);
                try
                {
                    await Task.Delay((int)delayMs, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait exits without posting. The finally block still
                    // resets the active flag and the in-flight entry.
                    return;
                }

                if (token.IsCancellationRequested)
                {
                    break;
                }

                bool inFlightCancelled;
                // The cancel flag is read and the in-flight entry is cleared under one lock. A
                // cancel arriving after this point finds nothing in flight and has no effect on
                // this entry.
                lock (backOffLock)
                {
                    inFlightCancelled = backOffInFlightCancelled;
                    backOffInFlightCmd = null;
                }

                // Process the event OUTSIDE the lock to prevent blocking Add() and Clear() calls
                if (!inFlightCancelled)
                {
                    // ProcessBackoffEvent takes sdkChannelLock. Calling it after backOffLock is
                    // released keeps the rule that sdkChannelLock is never taken while backOffLock
                    // is held.
                    ProcessBackoffEvent(next.cmd, token);
                }
            }
        }
        catch (Exception ex)
        {
            // Anything that escapes the inner loop must leave backOffProcessingActive=false,
            // otherwise every subsequent ScheduleBackOffEvent sees "loop still running"
            // and enqueues without ever starting a new task.
            logger.LogError(ex, "BackOffProcessingLoop encountered an unexpected error and will stop.");
        }
        finally
        {
            // This runs on every exit path, whether empty queue, cancellation, break or exception,
            // so the next ScheduleBackOffEvent can start a new loop.
            lock (backOffLock)
            {
                backOffProcessingActive = false;
                backOffInFlightCmd = null;
            }
        }
    }

    private void ProcessBackoffEvent(ZoomAudioCmdData cmd, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            logger.LogInformation("ProcessBackoffEvent({cmd}): canceled before execution.", cmd);
            return;
        }
        try
        {
            logger.LogInformation("ProcessBackoffEvent: {cmd}.", cmd);
            lock (sdkChannelLock)
            {
                // The synthetic event is a default struct with only audioStatus set. Its device
                // name and GUID fields keep their default values.
                AudioResponseData zoomEvent = default;
                zoomEvent.audioStatus = cmd;
                logger.LogInformation("Manually triggering Zoom event: {zoomEventStatus}", zoomEvent.audioStatus);
                // Posting under sdkChannelLock keeps synthetic events from being queued while
                // SetSdkEnable or SetSdkDisable is running, the same as for SDK callbacks.
                zoomEventProcessor.Post((zoomEvent, ZoomEventSource.App));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ProcessBackoffEvent({cmd}) failed.", cmd);
        }
    }

    private void CancelLastBackoffEvent(ZoomAudioCmdData cmd)
    {
        try
        {
            //cancel only the last occurrence if any
            logger.LogInformation("Canceling last occurrence of backoff event: {cmd}.", cmd);
            lock (backOffLock)
            {
                // FindLast returns the default tuple when nothing matches, so an all-default
                // result is read as "no queued entry". The search then falls through to the
                // in-flight entry.
                var foundCmd = backOffQueue.FindLast(x => x.cmd == cmd);
                if (foundCmd.cmd != 0 || foundCmd.delay != 0)
                {
                    logger.LogInformation("Canceled backoff event: {cmd}.", cmd);
                    backOffQueue.Remove(foundCmd);
                }
                else if (backOffInFlightCmd == cmd)
                {
                    logger.LogInformation("Canceled backoff event: {cmd}.", cmd);
                    backOffInFlightCancelled = true;
                }
                else
                {
                    logger.LogInformation("Didn't find any backoff events with type: {cmd} to cancel.", cmd);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CancelBackoffEvent({cmd}) failed.", cmd);
        }
    }

    /// <summary>
    /// Event handler for Zoom event producer.
    /// </summary>
    /// <remarks>This call is reentrant.</remarks>
    /// <param name="audioData">the Zoom audio data.</param>
    internal void OnZoomAudioCallback(ref AudioResponseData audioData)
    {
        // The lock stops native callbacks from posting while the channel is being enabled or
        // disabled.
        lock (sdkChannelLock)
        {
            logger.LogInformation("Queuing Zoom event: {zoomEventStatus}.", audioData.audioStatus);
            zoomEventProcessor.Post((audioData, ZoomEventSource.SDK));
        }
    }

    internal void ProcessZoomEvent((AudioResponseData audioData, ZoomEventSource eventSource) zoomEvent)
    {
        try
        {
            AudioResponseData zoomAudioResponseData = zoomEvent.audioData;

            ZoomAudioCmdData zoomAudioResponseDataCmdStatus = zoomAudioResponseData.audioStatus;

            logger.LogInformation("Processing Zoom event: {zoomEventStatus}", zoomAudioResponseData.audioStatus);
            switch (zoomAudioResponseDataCmdStatus)
            {
                case ZoomAudioCmdData.ZoomAudio_HOOK_ON:
                case ZoomAudioCmdData.ZoomAudio_HOOK_OFF:
                case ZoomAudioCmdData.ZoomAudio_MUTE:
                case ZoomAudioCmdData.ZoomAudio_UNMUTE:
                case ZoomAudioCmdData.ZoomAudio_RING_ON:
                case ZoomAudioCmdData.ZoomAudio_HOLD:
                case ZoomAudioCmdData.ZoomAudio_UNHOLD:
                case ZoomAudioCmdData.ZoomAudio_HOOK_ON_FAILED:
                    {
                        var aggregatedEvent = ZoomAggregateEvent.Ignore;
                        // SDK callbacks go to ProcessEvent. Events posted by the backoff loop are
                        // tagged App and go to ProcessSyntheticEvent, so the state machine can
                        // tell real events from timed ones.
                        if (zoomEvent.eventSource == ZoomEventSource.SDK)
                        {
                            aggregatedEvent = zoomCallStateMachine.ProcessEvent(zoomAudioResponseDataCmdStatus);
                        }
                        else
                        {
                            aggregatedEvent = zoomCallStateMachine.ProcessSyntheticEvent(zoomAudioResponseDataCmdStatus);
                        }
                        
                        // An Ignore result still passes through the filter below. With no tracked
                        // call it is dropped there; otherwise it is logged and skipped.
                        ProcessZoomAggregatedEvent(aggregatedEvent);
                    }
                    break;
                case ZoomAudioCmdData.ZoomAudio_GETDEVNAME:
                    OnZoomEventGetDEVNAME(zoomAudioResponseData);
                    break;

                case ZoomAudioCmdData.ZoomAudio_SelectDevice:
                    OnZoomEventSelectDevice(zoomAudioResponseData);
                    break;

                default:
                    logger.LogInformation("Zoom event: {zoomEventStatus} ignored.", zoomAudioResponseData.audioStatus);
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ProcessZoomEvent(): event handler for Zoom event failed.");
        }
    }

    /// <summary>
    /// Process the manufactured Zoom event.
    /// </summary>
    /// <param name="aggregatedEvent">the Zoom audio event data.</param>
    private void ProcessZoomAggregatedEvent(ZoomAggregateEvent aggregatedEvent)
    {
        logger.LogInformation("ProcessZoomAggregatedEvent() - Processing aggregate event: {de}.", aggregatedEvent);

        // if we don't know this call, unknown to the Plugin, and if the call is not ringing, or ended.
        // there is nothing to do, otherwise we would go report telling the UI it needs to end the call.
        // This will happen if the user toggles HOOK_ON, HOOK_OFF then TERM_RING such that the plugin never knows.
        switch (aggregatedEvent)
        {
            case ZoomAggregateEvent.Ringing:
            case ZoomAggregateEvent.OutgoingCallStarted:
            case ZoomAggregateEvent.AllCallsEnded:
                break;

            default:

                // Unregistered always passes. Every other event outside the three above is dropped
                // when no call is tracked, so the GetLastAddedCall calls below only run with at
                // least one call registered.
                if (aggregatedEvent != ZoomAggregateEvent.Unregistered && callTracker.Count == 0)
                {
                    logger.LogError("ProcessZoomAggregatedEvent() - Ignoring aggregate event: {de} since there is no active call.", aggregatedEvent);
                    return;
                }
                break;
        }

        // Process valid events.
        switch (aggregatedEvent)
        {
            case ZoomAggregateEvent.Ringing:
                // Native ids come from an Interlocked counter that starts at 0. The first call
                // gets 1, then 2, 3 and so on, and the counter wraps to int.MinValue after
                // int.MaxValue.
                var callInfo = callTracker.RegisterCall(Interlocked.Increment(ref nextCallId));
                OnIncomingCallRinging(callInfo.CallGuid);
                break;

            case ZoomAggregateEvent.CallAccepted:
                OnCallAccepted(callTracker.GetLastAddedCall().CallGuid);
                break;

            case ZoomAggregateEvent.CallAcceptedOrDeclined:
                OnCallAcceptedOrDeclined(callTracker.GetLastAddedCall().CallGuid);
                break;

            case ZoomAggregateEvent.RecreateCall:
                // this is the case the user taps on the end call button, sees the confirmation dialog
                // and then taps on the End Call button. Zoom sends HOOK_OFF, HOOK_ON but
                // the call still exists and the confirmation dialog is still on. We need to
                // report to the app that the user is asking us to end the call.
                OnEndCallConfirmationShowed(callTracker.GetLastAddedCall().CallGuid);
                break;

            case ZoomAggregateEvent.HookOffBackoff:
                // user tapped on the End Call button but the confirmation dialog was not shown
                // when the SDK channel was disabled.
                ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_HOOK_OFF, HookOffBackOff);
                break;

            case ZoomAggregateEvent.CallEnded:
                // Call is ended, remove the call from internal structure.
                var lastCall = callTracker.GetLastAddedCall();
                // The GUID is reported before the call is removed. Removal is by NativeId, so it
                // deletes exactly the entry that was reported.
                OnCallEnded(lastCall.CallGuid);
                callTracker.RemoveCall(lastCall.NativeId);
                break;

            case ZoomAggregateEvent.OutgoingCallStarted:
                // Outgoing call started
                var callInfo2 = callTracker.RegisterCall(Interlocked.Increment(ref nextCallId));
                OnOutgoingCallStarted(callInfo2.CallGuid);
                break;

            case ZoomAggregateEvent.EndCallConfirmationShowed:
                // user tapped on the End Call button and the SDK channel was disabled.
                // if we received a backoff event from the Zoom SDK, we need to cancel it.
                CancelLastBackoffEvent(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);

                // this is the case where the user taps on the End Call button and the SDK channel
                // is disabled. The user will see the confirmation dialog,
                OnEndCallConfirmationShowed(callTracker.GetLastAddedCall().CallGuid);
                break;

            case ZoomAggregateEvent.AllCallsEnded:
                // The tracker is emptied before OnAllCallsEnded is raised.
                callTracker.Clear();
                OnAllCallsEnded();
                break;

            case ZoomAggregateEvent.Hold:
                OnCallHeld(callTracker.GetLastAddedCall().CallGuid);
                break;

            case ZoomAggregateEvent.Resume:
                OnCallResumed(callTracker.GetLastAddedCall().CallGuid);
                break;

            case ZoomAggregateEvent.Muted:
            case ZoomAggregateEvent.UnMuted:
                ZoomMuteEventHandler(aggregatedEvent == ZoomAggregateEvent.Muted);
                break;

            default:
                logger.LogDebug("ProcessZoomAggregatedEvent() - Aggregate event: {de} will be skipped.", aggregatedEvent);
                break;
        }
    }


    private void ZoomMuteEventHandler(bool isMuted)
    {
        int threadId = Thread.CurrentThread.ManagedThreadId;
        logger.LogInformation("SDK:ZoomMuteEventHandler. Thread Id {@threadId}", threadId);

        // Mute state changes are reported only while a call is tracked.
        if (callTracker.Count == 0)
        {
            logger.LogWarning("ZoomMuteEventHandler() ignored - no active call tracked");
            return;
        }

        if (isMuted)
        {
            OnCallMuted();
        }
        else
        {
            OnCallUnmuted();
        }
    }

    private void OnZoomEventSelectDevice(AudioResponseData audioData)
    {
        string currentSelectedDeviceName = audioData.deviceName;
        string currentSelectedDeviceGUID = audioData.deviceGUID;

        // Events with an empty device name are ignored and raise no selection.
        if (!string.IsNullOrEmpty(currentSelectedDeviceName))
        {
            OnDeviceSelected(new SoftphoneSelectedDevice
            {
                DeviceName = currentSelectedDeviceName,
                DeviceId = currentSelectedDeviceGUID
            });
        }
    }

    /// <summary>
    /// Dispose the plugin.
    /// </summary>
    public override void Dispose()
    {
        backOffProcessingCts?.Cancel();
        // Give the backoff task a bounded window to observe the cancellation and exit.
        // If it doesn't finish in time, we still proceed to dispose the SDK channel — an
        // orphaned loop will eventually wake up from its cancelled Task.Delay and exit
        // cleanly on its own.
        try
        {
            backOffProcessingTask?.Wait(TimeSpan.FromSeconds(BackgroundTaskShutdownTimeoutSeconds));
        }
        catch (AggregateException)
        {
            // Task was cancelled; exception is benign.
        }
        // The backoff task is cancelled and awaited first. Only then is the channel destroyed,
        // which also clears the queue and resets the state machine.
        lock (sdkChannelLock)
        {
            SetSdkDisable();
        }

        // An injected processor belongs to the caller and is not disposed here; only one created
        // by this plugin is.
        if (ownsZoomEventProcessor)
        {
            zoomEventProcessor.Dispose();
        }
    }

    /// <summary>
    /// Event handler for the Zoom audio response.
    /// </summary>
    /// <param name="audioData">Audio data.</param>
    private void OnZoomEventGetDEVNAME(AudioResponseData audioData)
    {
        // Get the name of the device that the Zoom application has active.
        string currentActiveDeviceName = audioData.deviceName;
        string currentActiveDeviceGUID = audioData.deviceGUID;

        if (!string.IsNullOrEmpty(currentActiveDeviceName))
        {
            OnDeviceSelected(new SoftphoneSelectedDevice
            {
                DeviceName = currentActiveDeviceName,
                DeviceId = currentActiveDeviceGUID
            });
        }
    }

    /// <summary>
    /// Creates the zoom sdk channel.
    /// </summary>
    private bool SetSdkEnable()
    {
        try
        {
            if (isSDKChannelEnabled)
            {
                logger.LogInformation("SetSdkEnable(): ignored, Zoom SDK channel is already enabled.");
                return true;
            }

            var sdkChannelEnabled = false;
            var availableFeatures = zoomDll.GetSDKAvailableFeatures();
            // This checks only the audio bit of the feature mask, so other bits in the mask do not
            // affect the result.
            var isFeatureAvailable = ZoomFeature.ZoomFeature_AudioFunc == (availableFeatures & ZoomFeature.ZoomFeature_AudioFunc);
            if (isFeatureAvailable)
            {
                var iSDKChannel = zoomDll.RegisterMsg(ZoomFeature.ZoomFeature_AudioFunc);
                if (iSDKChannel)
                {
                    // Recreate the backoff token source: Dispose() cancels the previous one,
                    // and a subsequent ScheduleBackOffEvent would otherwise see a dead token and
                    // return false.
                    backOffProcessingCts = new CancellationTokenSource();

                    // zoomAudioCallback must be stored in a field (not a local variable) to prevent
                    // the .NET garbage collector from collecting the delegate while the native Zoom
                    // SDK still holds a function pointer to it. A local would become eligible for GC
                    // as soon as this method returns, causing the native code to invoke freed memory.
                    zoomAudioCallback = new AudioCallBack(OnZoomAudioCallback);
                    // The callback is installed after the token exists, so callbacks that arrive
                    // right away can already schedule backoffs once the enabled flag is set.
                    var errorCode = zoomDll.SetAudioCallBack(zoomAudioCallback);

                    sdkChannelEnabled = errorCode == ZoomSdkErrorCode.ZoomSdkErrorCode_Success;
                    if (sdkChannelEnabled)
                    {
                        // The flag is set only when registering and installing the callback both
                        // succeed. Calling this again while enabled returns true without
                        // registering again.
                        isSDKChannelEnabled = sdkChannelEnabled;
                        logger.LogInformation("SetSdkEnable(): Zoom SDK channel was enabled successfully.");
                        // The reply arrives through the audio callback and is handled by
                        // OnZoomEventGetDEVNAME. It reports the device Zoom is using as soon as
                        // the channel is up.
                        SendGetDeviceName();
                    }
                }
            }

            if (!sdkChannelEnabled)
            {
                // We failed to create the SDK channel, tear down our backoff token so any
                // ScheduleBackOffEvent calls from the caller see a cancelled token and bail
                // cleanly rather than enqueuing onto a dead registration.
                logger.LogError("SetSdkEnable(): Failed to enable Zoom SDK channel.");
                backOffProcessingCts?.Cancel();
            }
            return sdkChannelEnabled;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetSdkEnable(): exception occurred.");
        }
        return false;
    }

    /// <summary>
    /// Destroys the zoom sdk channel.
    /// </summary>
    private bool SetSdkDisable()
    {
        try
        {
            var isAlreadyDisabled = !isSDKChannelEnabled;
            if (isAlreadyDisabled)
            {
                logger.LogInformation("SetSdkDisable(): ignored, Zoom SDK channel is already disabled.");
                return true;
            }

            // Local state is torn down only when the SDK confirms the channel was destroyed. On
            // failure the enabled flag stays true, so a later call tries again.
            var errorCode = zoomDll.DestroySdkChannel();
            var sdkDisabled = errorCode == ZoomSdkErrorCode.ZoomSdkErrorCode_Success;
            if (sdkDisabled)
            {
                backOffProcessingCts?.Cancel();
                // The wait is bounded to 5 s. The queue is cleared afterwards so that no leftover
                // entry is picked up by a loop started after re-enabling.
                backOffProcessingTask?.Wait(TimeSpan.FromSeconds(BackgroundTaskShutdownTimeoutSeconds)); // Wait for the task to complete gracefully
                lock (backOffLock)
                {
                    backOffQueue.Clear(); // Clear the queue
                    backOffProcessingActive = false; // Reset the processing flag
                }
                // Reset the state machine to the initial state (Unregistered) so that it
                // correctly processes events after the SDK channel is re-enabled. Without
                // this, the state machine remains in whatever state it was in when the
                // channel was destroyed, causing it to silently ignore subsequent events.
                zoomCallStateMachine.Reset();
                // This is always false here, because this branch runs only when sdkDisabled is
                // true.
                isSDKChannelEnabled = !sdkDisabled;
                logger.LogInformation("Zoom SDK channel was disabled successfully.");
            }
            else
            {
                logger.LogError("SetSdkDisable(): Failed to disable Zoom SDK channel.");
            }
            return sdkDisabled;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetSdkDisable failed.");
        }
        return false;
    }
}
