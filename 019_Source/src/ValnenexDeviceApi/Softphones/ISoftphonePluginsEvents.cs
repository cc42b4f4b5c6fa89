/*
 * Call events combined across plugins. Most of them carry two Guids. The mute events and
 * AllCallsEnded carry one, and here the mute events are named CallMuted and CallUnmuted.
 */
namespace CallControl.Softphones;

public interface ISoftphonePluginsEvents
{
    event Action<Guid, Guid> IncomingCallRinging;
    event Action<Guid, Guid> OutgoingCallStarted;
    event Action<Guid, Guid> CallAccepted;
    event Action<Guid, Guid> CallAcceptedOrDeclined;
    event Action<Guid, Guid> CallEnded;
    event Action<Guid, Guid> EndCallConfirmationShowed;
    event Action<Guid, Guid> CallHeld;
    event Action<Guid, Guid> CallResumed;
    event Action<Guid> CallMuted;
    event Action<Guid> CallUnmuted;
    event Action<Guid> AllCallsEnded;
}
