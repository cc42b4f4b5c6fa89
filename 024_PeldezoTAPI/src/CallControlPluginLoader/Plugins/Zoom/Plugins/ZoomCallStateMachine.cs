using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Zoom;

/// <summary>
/// Follows Zoom's call from the hook, ring, hold and mute events of its SDK channel and from the commands that the
/// plugin sends, and tells the plugin what each event means for the call (<see cref="ZoomAggregateEvent"/>).
/// </summary>
/// <remarks>
/// Zoom reports a hook-on both when a call ends and when the user taps End Call and Zoom then shows its end-call
/// confirmation (followed by a hook-on-failed). A hook-on that the plugin did not ask for therefore only ends the call
/// when no confirmation follows within the plugin's back-off (<see cref="ZoomAggregateEvent.HookOffBackoff"/>, then the
/// synthetic hook-off). After a hook-on that the plugin sent, Zoom enters no new state for 2 s (Zoom API documentation,
/// 4.2.4): a hook-off in that time is not a new call. After hold or unhold, Zoom does not leave that state for 1 s (4.2.8).
/// </remarks>
public class ZoomCallStateMachine(ILoggerFactory loggerFactory)
{
    private enum CallState
    {
        Unregistered,
        Idle,
        Ringing,
        InCall,
        InCallRinging,
        Held,
        EndPending,
        EndConfirmation
    }

    private readonly ILogger<ZoomCallStateMachine> logger = loggerFactory.CreateLogger<ZoomCallStateMachine>();
    private readonly object stateLock = new();
    private CallState state = CallState.Unregistered;
    private bool muted;
    private ZoomAudioCmdData pendingCommand;
    private bool hookOnBackOff;
    private bool holdBackOff;
    private bool unholdBackOff;

    /// <summary>
    /// Notes a command that the plugin is about to send to Zoom.
    /// </summary>
    /// <returns><see langword="false"/> when Zoom cannot take the command in the current state.</returns>
    public bool RegisterCommand(ZoomAudioCmdData command)
    {
        lock (stateLock)
        {
            bool accepted = command switch
            {
                ZoomAudioCmdData.ZoomAudio_MUTE => IsInCall() && !muted,
                ZoomAudioCmdData.ZoomAudio_UNMUTE => IsInCall() && muted,
                ZoomAudioCmdData.ZoomAudio_HOLD => state == CallState.InCall && !unholdBackOff,
                ZoomAudioCmdData.ZoomAudio_UNHOLD => state == CallState.Held && !holdBackOff,
                _ => true
            };

            if (!accepted)
            {
                logger.LogInformation("Zoom command {Command} not registered in state {State} (muted: {Muted})", command, state, muted);
                return false;
            }

            pendingCommand = command;
            hookOnBackOff |= command == ZoomAudioCmdData.ZoomAudio_HOOK_ON;
            holdBackOff |= command == ZoomAudioCmdData.ZoomAudio_HOLD;
            unholdBackOff |= command == ZoomAudioCmdData.ZoomAudio_UNHOLD;
            return true;
        }
    }

    /// <summary>
    /// Works out what an event of Zoom's SDK channel means for the call.
    /// </summary>
    public ZoomAggregateEvent ProcessEvent(ZoomAudioCmdData zoomEvent)
    {
        lock (stateLock)
        {
            var wasUnregistered = state == CallState.Unregistered;
            if (wasUnregistered)
            {
                state = CallState.Idle;
            }

            var before = state;
            var result = zoomEvent switch
            {
                ZoomAudioCmdData.ZoomAudio_RING_ON => OnRingOn(),
                ZoomAudioCmdData.ZoomAudio_HOOK_OFF => OnHookOff(),
                ZoomAudioCmdData.ZoomAudio_HOOK_ON => OnHookOn(),
                ZoomAudioCmdData.ZoomAudio_HOOK_ON_FAILED => MoveIf(state is CallState.InCall or CallState.Held or CallState.EndPending,
                    CallState.EndConfirmation, ZoomAggregateEvent.EndCallConfirmationShowed),
                ZoomAudioCmdData.ZoomAudio_HOLD => MoveIf(state == CallState.InCall, CallState.Held, ZoomAggregateEvent.Hold),
                ZoomAudioCmdData.ZoomAudio_UNHOLD => MoveIf(state == CallState.Held, CallState.InCall, ZoomAggregateEvent.Resume),
                ZoomAudioCmdData.ZoomAudio_MUTE => SetMuted(true),
                ZoomAudioCmdData.ZoomAudio_UNMUTE => SetMuted(false),
                _ => ZoomAggregateEvent.Ignore
            };

            if (wasUnregistered && result == ZoomAggregateEvent.Ignore)
            {
                result = ZoomAggregateEvent.Unregistered;
            }

            logger.LogInformation("Zoom event {Event}: {Before} -> {After}, {Result}", zoomEvent, before, state, result);
            return result;
        }
    }

    /// <summary>
    /// Works out what the end of one of the plugin's back-off periods means for the call.
    /// </summary>
    public ZoomAggregateEvent ProcessSyntheticEvent(ZoomAudioCmdData backOffEvent)
    {
        lock (stateLock)
        {
            var before = state;
            var result = ZoomAggregateEvent.Ignore;
            switch (backOffEvent)
            {
                case ZoomAudioCmdData.ZoomAudio_HOOK_OFF:
                    // No end-call confirmation followed the user's hook-on: the call has ended.
                    result = MoveIf(state == CallState.EndPending, CallState.Idle, ZoomAggregateEvent.CallEnded);
                    break;
                case ZoomAudioCmdData.ZoomAudio_HOOK_ON:
                    hookOnBackOff = false;
                    break;
                case ZoomAudioCmdData.ZoomAudio_HOLD:
                    holdBackOff = false;
                    break;
                case ZoomAudioCmdData.ZoomAudio_UNHOLD:
                    unholdBackOff = false;
                    break;
            }

            logger.LogInformation("Zoom back-off {Event}: {Before} -> {After}, {Result}", backOffEvent, before, state, result);
            return result;
        }
    }

    /// <summary>
    /// Returns to the state before the SDK channel was registered.
    /// </summary>
    public void Reset()
    {
        lock (stateLock)
        {
            state = CallState.Unregistered;
            muted = false;
            pendingCommand = default;
            hookOnBackOff = holdBackOff = unholdBackOff = false;
        }
    }

    private bool IsInCall() => state is CallState.InCall or CallState.InCallRinging or CallState.Held or CallState.EndConfirmation;

    private ZoomAggregateEvent OnRingOn() => state switch
    {
        CallState.Idle => Move(CallState.Ringing, ZoomAggregateEvent.Ringing),
        CallState.InCall => Move(CallState.InCallRinging, ZoomAggregateEvent.Ringing),
        _ => ZoomAggregateEvent.Ignore
    };

    private ZoomAggregateEvent OnHookOff() => state switch
    {
        CallState.Idle when hookOnBackOff => ZoomAggregateEvent.Ignore,
        CallState.Idle => Move(CallState.InCall, ZoomAggregateEvent.OutgoingCallStarted),
        CallState.Ringing => Move(CallState.InCall, ZoomAggregateEvent.CallAccepted),
        CallState.InCallRinging => Move(CallState.InCall, ZoomAggregateEvent.CallAcceptedOrDeclined),
        CallState.EndPending or CallState.EndConfirmation => Move(CallState.InCall, ZoomAggregateEvent.RecreateCall),
        _ => ZoomAggregateEvent.Ignore
    };

    private ZoomAggregateEvent OnHookOn()
    {
        var requested = pendingCommand == ZoomAudioCmdData.ZoomAudio_HOOK_ON;
        pendingCommand = default;
        return state switch
        {
            CallState.Idle => ZoomAggregateEvent.AllCallsEnded,
            CallState.Ringing => Move(CallState.Idle, ZoomAggregateEvent.CallEnded),
            CallState.InCallRinging => Move(CallState.InCall, ZoomAggregateEvent.CallAcceptedOrDeclined),
            CallState.EndPending => ZoomAggregateEvent.Ignore,
            _ when requested => Move(CallState.Idle, ZoomAggregateEvent.CallEnded),
            _ => Move(CallState.EndPending, ZoomAggregateEvent.HookOffBackoff)
        };
    }

    private ZoomAggregateEvent SetMuted(bool isMuted)
    {
        if (muted == isMuted)
        {
            return ZoomAggregateEvent.Ignore;
        }

        muted = isMuted;
        return isMuted ? ZoomAggregateEvent.Muted : ZoomAggregateEvent.UnMuted;
    }

    private ZoomAggregateEvent MoveIf(bool allowed, CallState next, ZoomAggregateEvent result) =>
        allowed ? Move(next, result) : ZoomAggregateEvent.Ignore;

    private ZoomAggregateEvent Move(CallState next, ZoomAggregateEvent result)
    {
        state = next;
        if (next == CallState.Idle)
        {
            muted = false;
        }

        return result;
    }
}
