// The part that all softphone stand-ins share: the one call they hold, the user's actions on it, and what they do
// when their plugin asks for a change.
namespace Softphones;

public enum CallAction
{
    Ring,
    Dial,
    Answer,
    Hold,
    Resume,
    Mute,
    Unmute,
    End
}

public abstract class SoftphonePeer(string processName, string device)
{
    private uint lastCallId;

    public string ProcessName => processName;

    public string Device => device;

    /// <summary>The current call's id; 0 when there is none.</summary>
    protected uint CallId { get; private set; }

    /// <summary>Whether the current call rings and is not answered yet.</summary>
    protected bool Ringing { get; private set; }

    /// <summary>Whether the current call is on hold.</summary>
    protected bool Held { get; private set; }

    /// <summary>Whether the softphone reports a mute change that its plugin asked for (some plugins note it themselves).</summary>
    protected virtual bool ReportsRequestedMute => false;

    /// <summary>Connects to the plugin, or waits for it, and reads what it sends until the token is cancelled.</summary>
    public abstract Task RunAsync(CancellationToken token);

    /// <summary>A user's action in the softphone: the softphone changes its call and reports it to the plugin.</summary>
    public void Act(string action)
    {
        if (!Enum.TryParse<CallAction>(action, true, out var callAction) || !Enum.IsDefined(callAction))
        {
            Console.WriteLine($"unknown action '{action}': ring, dial, answer, hold, resume, mute, unmute, end");
            return;
        }

        Apply(callAction, true);
    }

    /// <summary>A change that the plugin asked for: the softphone makes it and reports it as it reports the user's,
    /// unless the plugin's side already has it (<paramref name="report"/> false).</summary>
    protected void Follow(CallAction? action, bool report = true)
    {
        if (action is not { } callAction || (CallId == 0 && callAction is not (CallAction.Ring or CallAction.Dial)))
        {
            return;
        }

        Apply(callAction, report && (callAction is not (CallAction.Mute or CallAction.Unmute) || ReportsRequestedMute));
    }

    /// <summary>Sends the plugin the event of an action on the current call.</summary>
    protected abstract void Report(CallAction action);

    protected static void Print(string text) => Console.WriteLine(text);

    private void Apply(CallAction action, bool report)
    {
        if (action is CallAction.Ring or CallAction.Dial)
        {
            CallId = ++lastCallId;
        }

        Print($"call {CallId}: {action}");
        if (report)
        {
            Report(action);
        }

        Ringing = action == CallAction.Ring || (Ringing && action is CallAction.Mute or CallAction.Unmute);
        Held = action == CallAction.Hold || (Held && action is CallAction.Mute or CallAction.Unmute);
        if (action == CallAction.End)
        {
            CallId = 0;
        }
    }
}
