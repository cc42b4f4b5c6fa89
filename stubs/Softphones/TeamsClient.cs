// Stand-in for Microsoft Teams. Teams and a headset share their call state over the headset's HID link; the headset
// mirrors it to the Call Control SDK, which hands it to the Teams plugin through TeamsApi. So this stand-in tells the
// Call Control SDK stand-in's control input (env CALL_CONTROL_SDK_INPUT, else /tmp/call_control_sdk_input) the state
// Teams takes ("teams ringon", ...); the commands that the plugin sends through the headset are followed there.
namespace Softphones;

public sealed class TeamsClient(string device) : SoftphonePeer("Teams", device)
{
    private readonly string input = Environment.GetEnvironmentVariable("CALL_CONTROL_SDK_INPUT") is { Length: > 0 } path
        ? path
        : "/tmp/call_control_sdk_input";

    public override Task RunAsync(CancellationToken token)
    {
        Print($"Teams' call state goes to the headsets through {input}");
        return Task.Delay(Timeout.Infinite, token);
    }

    protected override void Report(CallAction action)
    {
        var state = action switch
        {
            CallAction.Ring => "ringon",
            CallAction.Dial or CallAction.Answer => "hookoff",
            CallAction.Hold => "holdon",
            CallAction.Resume => "holdoff",
            CallAction.Mute => "muteon",
            CallAction.Unmute => "muteoff",
            _ => Ringing ? "ringoff" : "hookon"
        };

        // Opening the control input waits until the app's Call Control SDK reads it.
        _ = Task.Run(() => File.AppendAllText(input, $"teams {state}\n"));
    }
}
