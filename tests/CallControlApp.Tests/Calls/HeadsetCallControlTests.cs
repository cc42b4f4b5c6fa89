/*
 * Runs the app's real device connection, active-device, routing, call-state and call-manager
 * singletons in one container, with the softphone plugins and the microphone controller replaced
 * by the nested doubles at the bottom. Each test connects a headset through ConnectHeadset, which
 * also makes it the active device for the Teams plugin GUID. The test then drives a call from two
 * sides: softphone events raised through Softphone's helpers, and button presses through
 * SdkControlInput.Press. Commands the call manager sends back to the softphone are queued and read
 * with NextCommand. Call-manager events land in the queues filled by the constructor, and the
 * tests wait on them with timeouts.
 */
using System.Collections.Concurrent;
using CallControl.ActiveDevices;
using CallControl.CallControlProvider;
using CallControl.Calls;
using CallControl.Devices;
using CallControl.Plugin.Teams;
using CallControl.Services;
using CallControl.Softphones;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace CallControlApp.Tests.Calls;

/// <summary>
/// A softphone's calls on a headset of the Call Control SDK stand-in, through the app's device connection, call
/// manager and device action router as the app's start registers them; the headset's buttons are pressed on the
/// stand-in's control input. The headset mirrors Microsoft Teams' call state, which the Teams plugin follows.
/// </summary>
public sealed class HeadsetCallControlTests : IDisposable
{
    /// <summary>
    /// Plugin id used by every softphone event and by the active-device registration, so the
    /// headset and the calls belong to the same plugin.
    /// </summary>
    private static readonly Guid Teams = PluginGuid.TEAMS;
    private readonly ServiceProvider services;
    private readonly Softphone softphone = new();
    /// <summary>
    /// Filled from the call manager's event handlers and read by SpinWait polling in the test, so a
    /// concurrent queue is used.
    /// </summary>
    private readonly ConcurrentQueue<bool> inCall = new();
    private readonly ConcurrentQueue<CallStateName> callEvents = new();
    /// <summary>
    /// Pairs of device id and mute flag, in the order the call manager reports them.
    /// </summary>
    private readonly ConcurrentQueue<(string DeviceId, bool Muted)> muteStates = new();
    /// <summary>
    /// One instance serves as both factory and controller, so the test can read IsOpen on whatever
    /// the app created.
    /// </summary>
    private readonly Microphone microphone = new();

    public HeadsetCallControlTests()
    {
        // The same Softphone object is registered under both plugin interfaces, so the events it
        // raises and the commands it receives go through one place.
        services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IDeviceConnectionManager, DeviceConnectionManager>()
            .AddSingleton<IDeviceConnectionService, DeviceConnectionService>()
            .AddSingleton<IActiveDeviceStore, ActiveDeviceStore>()
            .AddSingleton<IPluginDeviceResolver, PluginDeviceResolver>()
            .AddSingleton<IDeviceActionRouter, DeviceActionRouter>()
            .AddSingleton<ICallStateRegistry, CallStateRegistry>()
            .AddSingleton<ICallFactory, CallFactory>()
            .AddSingleton<ICallManager, CallManager>()
            .AddSingleton<ISoftphonePluginsEvents>(softphone)
            .AddSingleton<ISoftphonePluginsCommands>(softphone)
            .AddSingleton<IMicrophoneControllerFactory>(microphone)
            .BuildServiceProvider();
        // Handlers are attached right after the container is built and before any headset
        // connects, so no event from a test is missed.
        var callManager = services.GetRequiredService<ICallManager>();
        callManager.InCallStateChanged += inCall.Enqueue;
        callManager.CallControlEvent += call => callEvents.Enqueue(call.StateName);
        callManager.DeviceMuteStateChanged += (deviceId, muted) => muteStates.Enqueue((deviceId, muted));
        // Resolved only so the router singleton exists before any button is pressed; the instance
        // itself is discarded.
        _ = services.GetRequiredService<IDeviceActionRouter>();
    }

    /// <summary>
    /// Disposing the provider disposes the singletons it created.
    /// </summary>
    public void Dispose() => services.Dispose();

    [Fact]
    public void HeadsetButtonsAnswerMuteAndEndTheSoftphonesCall()
    {
        const string deviceId = "usb:047F:AC27:1-1.2";
        ConnectHeadset(deviceId, "BW8225A0117");
        var call = Guid.NewGuid();

        // The hook press on a ringing call must come out as Answer for that call's id.
        softphone.Ring(call);
        SdkControlInput.Press("hook BW8225A0117");
        Assert.Equal(("Answer", call), softphone.NextCommand());

        // The double only records commands, so the test confirms each one by raising the matching
        // softphone event itself.
        softphone.Accept(call);
        SdkControlInput.Press("mute BW8225A0117");
        // SetMute carries no call id, so the double records Guid.Empty for it.
        Assert.Equal(("Mute", Guid.Empty), softphone.NextCommand());
        softphone.Mute();
        // The mute state reaches the call manager asynchronously, so the test polls for up to 5 s.
        Assert.True(SpinWait.SpinUntil(() => muteStates.Contains((deviceId, true)), TimeSpan.FromSeconds(5)));

        SdkControlInput.Press("hold BW8225A0117");
        Assert.Equal(("Hold", call), softphone.NextCommand());
        softphone.Hold(call);
        SdkControlInput.Press("resume BW8225A0117");
        Assert.Equal(("Resume", call), softphone.NextCommand());
        softphone.Resume(call);

        // The same hook button on an active call now maps to End.
        SdkControlInput.Press("hook BW8225A0117");
        Assert.Equal(("End", call), softphone.NextCommand());
        softphone.End(call);

        // Hold and resume add nothing here. The two entries are true on accept and false on end.
        Assert.True(SpinWait.SpinUntil(() => inCall.Count == 2, TimeSpan.FromSeconds(5)));
        Assert.Equal([true, false], inCall);
        // CallControlEvent reported only the Active and Ended states, in that order.
        Assert.Equal([CallStateName.Active, CallStateName.Ended], callEvents);
    }

    [Fact]
    public void ButtonsOfAHeadsetWithoutACallReachNoSoftphone()
    {
        // No call is rung, so the presses below have no call to act on.
        ConnectHeadset("usb:047F:AC28:1-1.3", "BW5220B0042");

        SdkControlInput.Press("hook BW5220B0042");
        SdkControlInput.Press("answer BW5220B0042");

        // A short 500 ms wait is used because no command is expected at all.
        Assert.Null(softphone.NextCommand(TimeSpan.FromMilliseconds(500)));
        Assert.Empty(inCall);
    }

    [Fact]
    public void QuickDisconnectHoldResumeHoldsAndResumesTheHeadsetsCall()
    {
        const string deviceId = "usb:047F:AC27:1-1.5";
        ConnectHeadset(deviceId, "BW8225Q0005");
        var call = Guid.NewGuid();
        softphone.Ring(call);
        softphone.Accept(call);
        var callManager = services.GetRequiredService<ICallManager>();

        // The call manager finds the call from the device id alone; the action is passed as the
        // string "Hold" or "Resume".
        callManager.HandleQuickDisconnectHoldResume(deviceId, "Hold");
        Assert.Equal(("Hold", call), softphone.NextCommand());
        softphone.Hold(call);
        callManager.HandleQuickDisconnectHoldResume(deviceId, "Resume");
        Assert.Equal(("Resume", call), softphone.NextCommand());
    }

    [Fact]
    public void ABluetoothHeadsetsMicrophoneClosesWhenItsActiveCallEndsAndAnotherStillRings()
    {
        // The third argument gives this headset a Bluetooth address, unlike the USB headsets in
        // the other tests.
        ConnectHeadset("bt:047F:AC3B:0025B5A1C3E7", "VF60A0231", "BTH:0025B5A1C3E7");
        var (active, ringing) = (Guid.NewGuid(), Guid.NewGuid());
        softphone.Ring(active);
        softphone.Accept(active);
        // The microphone must open once the first call is accepted.
        Assert.True(SpinWait.SpinUntil(() => microphone.IsOpen, TimeSpan.FromSeconds(5)));

        // The second call rings before the first ends, so one call is still present when the
        // active call ends.
        softphone.Ring(ringing);
        softphone.End(active);

        Assert.True(SpinWait.SpinUntil(() => !microphone.IsOpen, TimeSpan.FromSeconds(5)), "the microphone stayed open");
    }

    [Fact]
    public void TeamsPluginFollowsTeamsCallMirroredByTheHeadset()
    {
        const string deviceId = "usb:047F:AC27:1-1.4";
        // Built over the container's device connection manager, so it can reach the headset
        // connected on the next line. The plugin is created directly rather than through the
        // container.
        var teamsApi = new TeamsApi(services.GetRequiredService<IDeviceConnectionManager>(), NullLogger<TeamsApi>.Instance);
        ConnectHeadset(deviceId, "BW8225T0009");
        using var plugin = new TeamsPlugin(NullLogger<TeamsPlugin>.Instance, Teams, PluginId.TEAMS, "Microsoft Teams", teamsApi);
        // A blocking collection lets Next wait up to 5 s. When nothing arrives, Next returns
        // "nothing", and the assertion shows that as its failure.
        var reports = new BlockingCollection<string>();
        plugin.IncomingCallRinging += (_, _) => reports.Add("Ringing");
        plugin.CallAccepted += (_, _) => reports.Add("Accepted");
        plugin.CallHeld += (_, _) => reports.Add("Held");
        plugin.CallResumed += (_, _) => reports.Add("Resumed");
        plugin.Muted += _ => reports.Add("Muted");
        plugin.AllCallsEnded += _ => reports.Add("Ended");
        string Next() => reports.TryTake(out var report, TimeSpan.FromSeconds(5)) ? report : "nothing";
        // Initialize must report success before the active device is set.
        Assert.True(plugin.Initialize());
        // The device id and serial match the headset connected above.
        plugin.SetActiveDevice(new SoftphoneActiveDeviceInfo { DeviceId = deviceId, DeviceName = "Headset", DevicePid = 0, SerialNumber = "BW8225T0009", SystemPath = "" });

        // Teams rings; the plugin answers through the headset; Teams holds; the plugin resumes; Teams mutes; the plugin ends.
        SdkControlInput.Press("teams ringon BW8225T0009");
        Assert.Equal("Ringing", Next());
        // Requests from the plugin pass Guid.Empty rather than a call id.
        plugin.SendAnswerCallRequest(Guid.Empty);
        Assert.Equal("Accepted", Next());
        SdkControlInput.Press("teams holdon BW8225T0009");
        Assert.Equal("Held", Next());
        plugin.SendResumeCallRequest(Guid.Empty);
        Assert.Equal("Resumed", Next());
        SdkControlInput.Press("teams muteon BW8225T0009");
        Assert.Equal("Muted", Next());
        plugin.SendEndCallRequest(Guid.Empty);
        Assert.Equal("Ended", Next());
    }

    /// <summary>
    /// Subscribes before requesting the connection so the DeviceConnected event cannot be missed.
    /// It then waits up to 10 s and registers the headset as the active device for the Teams GUID,
    /// which ties the softphone's calls to it. An empty bluetoothAddress is the default and is used
    /// for the USB headsets.
    /// </summary>
    private void ConnectHeadset(string deviceId, string serialNumber, string bluetoothAddress = "")
    {
        var connected = new TaskCompletionSource();
        var connections = services.GetRequiredService<IDeviceConnectionService>();
        // TrySetResult keeps repeated connection events for the same id from throwing.
        connections.DeviceConnected += id => { if (id == deviceId) connected.TrySetResult(); };
        connections.RequestDeviceConnection(
            new LcsDeviceDescriptor { DeviceId = deviceId, SerialNumber = serialNumber, SystemName = "Headset", Attached = true, IsOnline = true, BluetoothAddress = bluetoothAddress },
            new AudioDevice());
        Assert.True(connected.Task.Wait(TimeSpan.FromSeconds(10)), "the headset did not connect");
        services.GetRequiredService<IActiveDeviceStore>().SetActiveDevice(Teams,
            new ActiveAudioDeviceInfo { PluginId = Teams, DeviceId = deviceId, DeviceName = "Headset", Activated = true });
    }

    /// <summary>
    /// The loaded softphone plugins as the call manager sees them: the calls they report and the commands they get.
    /// </summary>
    private sealed class Softphone : ISoftphonePluginsEvents, ISoftphonePluginsCommands
    {
        /// <summary>
        /// Commands the call manager sent, consumed in order by NextCommand.
        /// </summary>
        private readonly BlockingCollection<(string, Guid)> commands = new();

        /// <summary>
        /// Each event starts with an empty delegate so it can be raised with no subscriber without
        /// a null check.
        /// </summary>
        public event Action<Guid, Guid> IncomingCallRinging = delegate { };
        public event Action<Guid, Guid> OutgoingCallStarted = delegate { };
        public event Action<Guid, Guid> CallAccepted = delegate { };
        public event Action<Guid, Guid> CallAcceptedOrDeclined = delegate { };
        public event Action<Guid, Guid> CallEnded = delegate { };
        public event Action<Guid, Guid> EndCallConfirmationShowed = delegate { };
        public event Action<Guid, Guid> CallHeld = delegate { };
        public event Action<Guid, Guid> CallResumed = delegate { };
        public event Action<Guid> CallMuted = delegate { };
        public event Action<Guid> CallUnmuted = delegate { };
        public event Action<Guid> AllCallsEnded = delegate { };

        /// <summary>
        /// Every helper raises its event with the Teams GUID as the plugin id.
        /// </summary>
        public void Ring(Guid call) => IncomingCallRinging(Teams, call);
        public void Accept(Guid call) => CallAccepted(Teams, call);
        public void Hold(Guid call) => CallHeld(Teams, call);
        public void Resume(Guid call) => CallResumed(Teams, call);
        public void End(Guid call) => CallEnded(Teams, call);
        public void Mute() => CallMuted(Teams);

        /// <summary>
        /// Returns null when nothing arrives within the timeout, which defaults to 5 s.
        /// </summary>
        public (string, Guid)? NextCommand(TimeSpan? timeout = null) =>
            commands.TryTake(out var command, timeout ?? TimeSpan.FromSeconds(5)) ? command : null;

        public void SetMute(Guid pluginId, bool isMuted) => commands.Add((isMuted ? "Mute" : "Unmute", Guid.Empty));
        public void AnswerCall(Guid pluginId, Guid callId) => commands.Add(("Answer", callId));
        public void EndCall(Guid pluginId, Guid callId) => commands.Add(("End", callId));
        public void HoldCall(Guid pluginId, Guid callId) => commands.Add(("Hold", callId));
        public void Flash(Guid pluginId, Guid callId) => commands.Add(("Flash", callId));
        public void ResumeCall(Guid pluginId, Guid callId) => commands.Add(("Resume", callId));
        public void RejectCall(Guid pluginId, Guid callId) => commands.Add(("Reject", callId));
    }

    /// <summary>
    /// The microphone that the controller of a Bluetooth headset opens during its calls.
    /// </summary>
    private sealed class Microphone : IMicrophoneControllerFactory, IMicrophoneController
    {
        public bool IsOpen { get; private set; }

        public IMicrophoneController Create() => this;
        public void Connect(ISystemAudioDevice device) { }
        /// <summary>
        /// Disconnect also counts as closing the microphone.
        /// </summary>
        public void Disconnect() => IsOpen = false;
        public void Open() => IsOpen = true;
        public void Close() => IsOpen = false;
        public void Dispose() { }
    }

    /// <summary>
    /// The headset's audio endpoint, which the controller activates and mutes.
    /// </summary>
    private sealed class AudioDevice : ISystemAudioDevice
    {
        /// <summary>
        /// No audio sessions; SetMuted always reports success and the endpoint has no container id.
        /// </summary>
        public IEnumerable<IDeviceAudioSession> Sessions => [];
        public string GetSystemAudioDeviceId() => "capture-1";
        public string GetDeviceInterfaceFriendlyName() => "Headset";
        public void SetActivated() { }
        public void SetDeactivated() { }
        public bool SetMuted(bool isMuted) => true;
        public void VolumeUp() { }
        public void VolumeDown() { }
        public Guid? GetContainerId() => null;
        public void Dispose() { }
    }
}
