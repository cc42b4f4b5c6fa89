// Stand-ins for the softphones that the Call Control App's plugins (024) follow. Each plays one softphone's side of
// the link that its plugin speaks, runs under the softphone's process name (so that the app's process watcher sees
// the softphone start and stop), takes the user's actions as lines on its standard input and prints what the plugin
// sends it:
//   dotnet run --project stubs/Softphones -- <jabber|webex|onexagent|workplace|teams|zoom> ["headset name"]
// Actions: ring (a call comes in), dial (a call goes out), answer, hold, resume, mute, unmute, end.
using System.Runtime.InteropServices;
using Softphones;

var peers = new Dictionary<string, Func<string, SoftphonePeer>>(StringComparer.OrdinalIgnoreCase)
{
    ["jabber"] = device => new JabberAddIn(device),
    ["webex"] = device => new WebexAddIn(device),
    ["onexagent"] = device => new AvayaOneXAgentProxy(device),
    ["workplace"] = device => new AvayaWorkplaceSdk(device),
    ["teams"] = device => new TeamsClient(device),
    ["zoom"] = device => new ZoomClient(device),
};

if (args.Length == 0 || !peers.TryGetValue(args[0], out var create))
{
    Console.Error.WriteLine($"usage: Softphones <{string.Join('|', peers.Keys)}> [\"headset name\"]");
    return 2;
}

var peer = create(args.Length > 1 ? args[1] : "Poly Blackwire 8225");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; stop.Cancel(); });
Console.WriteLine($"{peer.ProcessName} stand-in for {args[0]} with headset \"{peer.Device}\"; actions: ring, dial, answer, hold, resume, mute, unmute, end");
var running = peer.RunAsync(stop.Token);
try
{
    // Once the link is up: the process name that the app's process watcher looks for (Linux: the main thread's name).
    File.WriteAllText("/proc/self/comm", peer.ProcessName);
}
catch (IOException)
{
}

_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Trim().Length > 0)
        {
            peer.Act(line.Trim());
        }
    }
});

try
{
    await running;
}
catch (OperationCanceledException)
{
}

return 0;
