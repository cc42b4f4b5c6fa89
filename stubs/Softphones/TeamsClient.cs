// Stand-in for Microsoft Teams. Teams and a headset share their call state over the headset's HID link; the headset
// mirrors it to the Call Control SDK, which hands it to the Teams plugin through TeamsApi. So this stand-in tells the
// Call Control SDK stand-in's control input (env CALL_CONTROL_SDK_INPUT, else /tmp/call_control_sdk_input) the state
// Teams takes ("teams ringon", ...). The commands that the plugin sends Teams through the headset (hook off, hook on,
// flash, reject) reach it on the Unix socket "<control input>.teams", and it follows them; the SDK stand-in has already
// mirrored the state that Teams takes.
using System.Net.Sockets;
using System.Text;

namespace Softphones;

public sealed class TeamsClient(string device) : SoftphonePeer("Teams", device)
{
    private readonly string input = Environment.GetEnvironmentVariable("CALL_CONTROL_SDK_INPUT") is { Length: > 0 } path
        ? path
        : "/tmp/call_control_sdk_input";

    public override async Task RunAsync(CancellationToken token)
    {
        Print($"Teams' call state goes to the headsets through {input}");
        var commands = input + ".teams";
        File.Delete(commands);
        using var socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
        socket.Bind(new UnixDomainSocketEndPoint(commands));
        var buffer = new byte[64];
        while (!token.IsCancellationRequested)
        {
            var command = Encoding.ASCII.GetString(buffer, 0, await socket.ReceiveAsync(buffer, token));
            Print($"headset: {command}");
            Follow(command switch
            {
                "hook off" => CallAction.Answer,
                "hook on" or "reject" => CallAction.End,
                "flash" => Held ? CallAction.Resume : CallAction.Hold,
                _ => null
            }, false);
        }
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
