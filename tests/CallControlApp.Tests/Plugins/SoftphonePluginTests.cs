/*
 * Drives each softphone plugin against a peer object that acts as its softphone, and records every
 * plugin event into one shared queue. Start and Record attach the handlers before Initialize, so
 * reports raised during start-up are not lost. Next then takes the reports in order, and
 * FollowACall runs one ring, answer, hold, resume, mute and end script against that queue. Each
 * test gets its own instance, and disposing it cancels the token that every peer runs under. Tests
 * in the "Softphone pipes" collection do not run in parallel with one another.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using CallControl.Plugin.AvayaOneXAgent;
using CallControl.Plugin.AvayaWorkplace;
using CallControl.Plugin.Jabber;
using CallControl.Plugin.Webex;
using CallControl.Plugin.Zoom;
using CallControl.Softphones;
using Microsoft.Extensions.Logging.Abstractions;
using Softphones;

namespace CallControlApp.Tests.Plugins;

/// <summary>
/// Each softphone plugin against its softphone's stand-in over the plugin's own link: a call rings in the softphone,
/// the plugin answers it, the softphone holds and resumes it, the plugin mutes and ends it; the plugin reports each
/// step as the call manager expects it.
/// </summary>
[Collection("Softphone pipes")]
public sealed class SoftphonePluginTests : IDisposable
{
    private const string Headset = "Poly Blackwire 8225";
    /// <summary>
    /// Cancelled in Dispose, which stops every peer started on it and the proxy token linked to it.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Filled by the plugin's event handlers on whatever thread raises them, and drained only by
    /// Next. Events that carry no call are stored with Guid.Empty.
    /// </summary>
    private readonly BlockingCollection<(string Event, Guid Call)> events = new();

    public void Dispose()
    {
        stop.Cancel();
        stop.Dispose();
    }

    [Fact]
    public void JabberPluginFollowsTheJabberAddInsCall()
    {
        using var plugin = new JabberPlugin(NullLoggerFactory.Instance, PluginGuid.JABBER, PluginId.JABBER, "Cisco Jabber");
        var jabber = new JabberAddIn(Headset);
        Start(plugin, jabber);
        Assert.Equal("DeviceSelected", Next().Event);
        plugin.SetActiveDevice(ActiveDevice());

        FollowACall(plugin, jabber, ended: "AllCallsEnded");
    }

    [Fact]
    public void WebexPluginFollowsTheWebexAddInsCall()
    {
        using var plugin = new WebexPlugin(NullLoggerFactory.Instance, PluginGuid.WEBEX, PluginId.WEBEX, "Webex");
        var webex = new WebexAddIn(Headset);
        Start(plugin, webex);
        Assert.Equal("DeviceSelected", Next().Event);
        plugin.SetActiveDevice(ActiveDevice());

        FollowACall(plugin, webex, ended: "AllCallsEnded");
    }

    [Fact]
    public void AvayaOneXAgentPluginFollowsTheAgentsCallAndReconnectsToItsProxy()
    {
        using var plugin = new AvayaOneXAgentPlugin(NullLoggerFactory.Instance, PluginGuid.AVAYA_ONE_X_AGENT, PluginId.AVAYA_ONE_X_AGENT,
            "Avaya one-X Agent", Path.GetTempPath());
        // Linked to stop, so cancelling it ends only this proxy mid-test, while Dispose still ends
        // it if the test fails earlier.
        using var proxy = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var agent = new AvayaOneXAgentProxy(Headset);
        Start(plugin, agent, proxy.Token);
        // The connected status comes first. Linked then waits up to ten seconds for the proxy to
        // see the plugin before the active device is set.
        Assert.Equal(("StatusChanged", Guid.Empty), Next());
        Assert.True(agent.Linked.Wait(TimeSpan.FromSeconds(10)));
        plugin.SetActiveDevice(ActiveDevice());

        FollowACall(plugin, agent, ended: "CallEnded");

        // The proxy goes away and comes back: the plugin ends the calls, then reconnects after its delay.
        proxy.Cancel();
        Assert.Equal("AllCallsEnded", Next().Event);
        Assert.Equal("StatusChanged", Next().Event);
        // The new proxy runs on stop rather than on the cancelled token, so it lives until
        // Dispose.
        _ = new AvayaOneXAgentProxy(Headset).RunAsync(stop.Token);
        Assert.Equal("StatusChanged", Next().Event);
    }

    [Fact]
    public void AvayaWorkplacePluginRegistersWithTheClientSdkAndFollowsItsCall()
    {
        using var plugin = new AvayaWorkplacePlugin(NullLoggerFactory.Instance, PluginGuid.AVAYA_WORKPLACE, PluginId.AVAYA_WORKPLACE,
            "Avaya IX Workplace", new AvayaIpcFactory());
        var workplace = new AvayaWorkplaceSdk(Headset);
        Start(plugin, workplace);
        // There is no device step here: the first report is the connected status, which Record
        // stores with Guid.Empty.
        Assert.Equal(("StatusChanged", Guid.Empty), Next());

        FollowACall(plugin, workplace, ended: "CallEnded");
    }

    /// <summary>Avaya Workplace's pipe may join messages, each ended by a NUL, in one read: the plugin takes each.</summary>
    [Fact]
    public async Task AvayaWorkplacePluginTakesEachOfTwoMessagesThatComeInOneRead()
    {
        // The test serves the pipe itself, as a single byte-mode instance, so it decides how the
        // bytes are split across the plugin's reads.
        await using var sdk = new NamedPipeServerStream($"AvayaCSDK-{Environment.UserName}", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        using var plugin = new AvayaWorkplacePlugin(NullLoggerFactory.Instance, PluginGuid.AVAYA_WORKPLACE, PluginId.AVAYA_WORKPLACE,
            "Avaya IX Workplace", new AvayaIpcFactory());
        Record(plugin);
        Assert.True(plugin.Initialize());
        await sdk.WaitForConnectionAsync(stop.Token);
        // The register request is expected to fit in one 4096-byte read, and only its message name
        // is checked.
        var request = new byte[4096];
        Assert.Contains("RegisterRequest.v1", Encoding.UTF8.GetString(request, 0, await sdk.ReadAsync(request, stop.Token)));

        const string registered = """{"vnd.avaya.clientresources.RegisterResponse.v1":{}}""";
        const string ringing = """{"vnd.avaya.clientresources.call.UpdatedEvent.v1":{"vnd.avaya.clientresources.Call.v1":"""
            + """{"callId":"1","callState":"alerting","muted":"false","remotePartyNumber":"1001"}}}""";
        // Both messages, each followed by a NUL, go out in one write, so both the connected status
        // and the ringing call are reported only if the plugin splits on NUL.
        await sdk.WriteAsync(Encoding.UTF8.GetBytes(registered + "\0" + ringing + "\0"), stop.Token);
        Assert.Equal(("StatusChanged", Guid.Empty), Next());
        Assert.Equal("IncomingCallRinging", Next().Event);
    }

    [Fact]
    public void ZoomPluginFollowsTheZoomClientsCallThroughTheZoomSdk()
    {
        // The process id in the path keeps separate test processes apart. The path is set in both
        // the managed environment and the C library's, before the client and the plugin are made,
        // so readers of either environment see it.
        var channel = Path.Combine(Path.GetTempPath(), $"zoom_sdk_test_{Environment.ProcessId}");
        Environment.SetEnvironmentVariable("ZOOM_SDK_CHANNEL", channel);
        setenv("ZOOM_SDK_CHANNEL", channel, 1);
        var zoom = new ZoomClient(Headset);
        _ = zoom.RunAsync(stop.Token);
        using var plugin = new ZoomPlugin(NullLoggerFactory.Instance, PluginGuid.ZOOM, PluginId.ZOOM, "Zoom", new ZoomSdkDll());
        Record(plugin);

        Assert.True(plugin.Initialize());
        Assert.Equal("DeviceSelected", Next().Event);

        FollowACall(plugin, zoom, ended: "CallEnded");
    }

    /// <summary>
    /// The call's life: the softphone rings, the plugin answers, the softphone holds and resumes, the plugin mutes and
    /// ends. Avaya Workplace repeats the mute state that it reports with an answer and with a mute.
    /// </summary>
    private void FollowACall(ISoftphonePlugin plugin, SoftphonePeer softphone, string ended)
    {
        softphone.Act("ring");
        // The Guid from the ringing report is the call that every later request and assertion
        // uses.
        var (ringing, call) = Next();
        Assert.Equal("IncomingCallRinging", ringing);

        plugin.SendAnswerCallRequest(call);
        Assert.Equal(("CallAccepted", call), Next());
        softphone.Act("hold");
        // Any Unmuted reports that follow the answer are passed over, so the next different report
        // must be the hold.
        Assert.Equal(("CallHeld", call), Next("Unmuted"));
        softphone.Act("resume");
        Assert.Equal(("CallResumed", call), Next());
        plugin.SendSetMuteRequest(true);
        // Mute is reported without a call, hence Guid.Empty.
        Assert.Equal(("Muted", Guid.Empty), Next());
        plugin.SendEndCallRequest(call);
        // A plugin that reports CallEnded gives the call's id, while one that reports
        // AllCallsEnded gives Guid.Empty. Repeated Muted reports before the end are passed over.
        Assert.Equal(ended == "CallEnded" ? (ended, call) : (ended, Guid.Empty), Next("Muted"));
        // Waits 300 ms to show that nothing else was reported; if something was, the message names
        // it.
        Assert.False(events.TryTake(out var extra, 300), $"unexpected {extra}");
    }

    /// <summary>
    /// Handlers are attached before the peer runs and before Initialize. The token defaults to
    /// stop, so the peer ends with the test.
    /// </summary>
    private void Start(ISoftphonePlugin plugin, SoftphonePeer softphone, CancellationToken? token = null)
    {
        Record(plugin);
        _ = softphone.RunAsync(token ?? stop.Token);
        Assert.True(plugin.Initialize());
    }

    /// <summary>
    /// Maps each plugin event to a name and a call id. StatusChanged uses Guid.Empty for connected
    /// and Guid.AllBitsSet for disconnected, so asserting ("StatusChanged", Guid.Empty) checks that
    /// the status is connected.
    /// </summary>
    private void Record(ISoftphonePlugin plugin)
    {
        plugin.IncomingCallRinging += (_, call) => events.Add(("IncomingCallRinging", call));
        plugin.CallAccepted += (_, call) => events.Add(("CallAccepted", call));
        plugin.CallHeld += (_, call) => events.Add(("CallHeld", call));
        plugin.CallResumed += (_, call) => events.Add(("CallResumed", call));
        plugin.CallEnded += (_, call) => events.Add(("CallEnded", call));
        plugin.AllCallsEnded += _ => events.Add(("AllCallsEnded", Guid.Empty));
        plugin.Muted += _ => events.Add(("Muted", Guid.Empty));
        plugin.Unmuted += _ => events.Add(("Unmuted", Guid.Empty));
        plugin.DeviceSelected += _ => events.Add(("DeviceSelected", Guid.Empty));
        plugin.StatusChanged += (_, connected, _) => events.Add(("StatusChanged", connected ? Guid.Empty : Guid.AllBitsSet));
    }

    /// <summary>The plugin's next report, passing over repeats of the given ones.</summary>
    private (string Event, Guid Call) Next(string? repeated = null)
    {
        // Each take waits up to ten seconds, so a steady stream of repeats keeps the loop going.
        // It throws only when ten seconds pass with nothing in the queue.
        while (events.TryTake(out var next, TimeSpan.FromSeconds(10)))
        {
            if (next.Event != repeated)
            {
                return next;
            }
        }

        throw new TimeoutException("the plugin reported nothing");
    }

    /// <summary>
    /// Passed to SetActiveDevice; DeviceName matches the name the peers were made with.
    /// </summary>
    private static SoftphoneActiveDeviceInfo ActiveDevice() => new()
    {
        DeviceId = "PLT_BW8225A0117",
        DeviceName = Headset,
        DevicePid = 0xAC27,
        SerialNumber = "BW8225A0117",
        SystemPath = $"usb#{Headset}"
    };

    /// <summary>
    /// Calls the C library's setenv; overwrite 1 replaces any value already set.
    /// </summary>
    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);
}
