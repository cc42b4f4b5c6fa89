/*
 * Builds the app's device-handling services in a container around a ServiceLink, then drives them
 * with the messages the service would send. The first test checks that registration triggers a
 * device-list request, and that the listed headset matching the configured capture device gets a
 * call controller. The second test adds a call-state registry, the telemetry service and a
 * recording reporter. It checks that a headset call-status setting becomes a Connected report
 * followed by an in-call report. Both tests subscribe to DeviceConnected before Start, so the
 * first connection is caught.
 */
using System.Collections.Concurrent;
using CallControl.CallControlApp.Linux;
using CallControl.CallControlProvider;
using CallControl.Calls;
using CallControl.Devices;
using CallControl.PluginLoader;
using CallControl.Services;
using CallControl.Services.LcsConnection;
using CallControl.Services.CallEventReporter;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.TeamsTelemetry;
using CallControl.Softphones;
using CallControl.Utilities;
using IBus = LensControlService.Events.IBus;
using LensControlService.Events.Implementation;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DeviceSetting = LensControlService.LensServiceApi.Messages.DeviceSetting;
using DeviceState = LensControlService.Utilities.DeviceState;

namespace CallControlApp.Tests.Services;

/// <summary>
/// The app's side of the service's device list, as the app's start registers it, with the Linux audio endpoints and
/// the Call Control SDK stand-in: once registered the app asks for the devices and opens a call controller for each
/// headset that has a microphone on this system.
/// </summary>
public class LcsEventHandlerTests
{
    [Fact]
    public async Task RegisteredAppOpensACallControllerForEachHeadsetOfTheDeviceList()
    {
        var link = new ServiceLink();
        // The configured capture name is the only system audio device the app knows of here, and
        // the test expects only the matching headset to get a controller.
        using var services = Services(link, "Microphone (Poly Blackwire 3325)").BuildServiceProvider();
        var connected = new TaskCompletionSource<string>();
        // TrySetResult keeps the first connected id, and later connections do not throw.
        services.GetRequiredService<IDeviceConnectionService>().DeviceConnected += id => connected.TrySetResult(id);
        services.GetRequiredService<ILcsEventHandler>().Start();

        link.Connect();
        link.Deliver(new ClientRegistered { ServiceProductName = "Lens Control Service", ServiceVersion = "1.0" });
        // Registration alone makes the app send exactly one GetDeviceList.
        Assert.Single(link.Sent.OfType<GetDeviceList>());
        // The camera in the list gets no controller; the check below expects only the headset's id
        // to be connected.
        link.Deliver(new DeviceList { Devices = [Device("PLT_BW3325", "Poly Blackwire 3325", "C056", DeviceType.Headset), Device("PLT_P15", "Poly Studio P15", "92B3", DeviceType.Camera)] });

        // WaitAsync bounds the wait to ten seconds, and a timeout fails the test with
        // TimeoutException.
        Assert.Equal("PLT_BW3325", await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(["PLT_BW3325"], services.GetRequiredService<IDeviceConnectionService>().GetConnectedDeviceIds());
    }

    [Fact]
    public async Task TeamsTelemetryReportsTheCallOfABluetoothHeadsetThatRunsReplicant()
    {
        // The SDK stand-in runs the Replicant protocol on this headset (CALL_CONTROL_SDK_REPLICANT, see SdkControlInput).
        var link = new ServiceLink();
        // The recorder replaces the call-event reporter. The snapshot provider is registered by
        // casting the resolved device repository, so both interfaces resolve to the same
        // singleton.
        var reports = new Reports();
        using var services = Services(link, "Headset Microphone (Poly Voyager Free 60)")
            .AddSingleton<ILcsDeviceSnapshotProvider>(sp => (LcsDeviceRepository)sp.GetRequiredService<ILcsDeviceRepository>())
            .AddSingleton<ICallStateRegistry, CallStateRegistry>()
            .AddSingleton<ICallEventReporter>(reports)
            .AddSingleton<TeamsTelemetryService>()
            .BuildServiceProvider();
        var connected = new TaskCompletionSource<string>();
        services.GetRequiredService<IDeviceConnectionService>().DeviceConnected += id => connected.TrySetResult(id);
        // Resolved only so that the singleton is built before any device event is delivered; the
        // instance itself is discarded.
        _ = services.GetRequiredService<TeamsTelemetryService>();
        services.GetRequiredService<ILcsEventHandler>().Start();
        link.Connect();
        link.Deliver(new ClientRegistered { ServiceProductName = "Lens Control Service", ServiceVersion = "1.0" });
        // The with expression copies the USB sample and switches its address, path and connection
        // to Bluetooth.
        var headset = Device("PLT_VF60A0231", "Poly Voyager Free 60", "AC3B", DeviceType.Headset) with
        {
            BluetoothAddress = "BTH:0025B5A1C3E7",
            Path = "bt:047F:AC3B:0025B5A1C3E7",
            ConnectionDetails = [new ConnectionDetails { Type = DeviceConnection.Bluetooth, HandledBy = "ValnenexBus" }],
        };
        link.Deliver(new DeviceList { Devices = [headset] });
        Assert.Equal("PLT_VF60A0231", await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // A call-status setting of Active on that headset is what the reports below follow from.
        link.Deliver(new DeviceSetting
        {
            DeviceId = "PLT_VF60A0231",
            Setting = new Setting { Name = "Headset Call Status", ValueStructArray = [[new BusListSettingsValueCompound { Name = "State", Value = "Active" }]] },
        });

        // SpinUntil polls for up to five seconds until both reports are queued, and then their
        // order is checked.
        Assert.True(SpinWait.SpinUntil(() => reports.Count == 2, TimeSpan.FromSeconds(5)));
        Assert.Equal(["Connected", "InCall True"], reports);
    }

    /// <summary>The app's device list, device connections and plugins as its start registers them, with one capture device.</summary>
    private static IServiceCollection Services(ServiceLink link, string microphone) =>
        new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection([new("SystemAudioDevices:0", microphone)]).Build())
            .AddSingleton<IMessageClient<JsonMessage>>(link)
            .AddSingleton<ILcsClientService>(sp => new LcsClientService(sp.GetRequiredService<ILogger<LcsClientService>>(), link, "RenvaBex"))
            .AddSingleton<ILcsEventHandler, LcsEventHandler>()
            .AddSingleton(new LcsDeviceFilterOptions())
            .AddSingleton<ILcsDeviceRepository, LcsDeviceRepository>()
            .AddSingleton<IBlockedDevicePolicy, BlockedDevicePolicy>()
            .AddSingleton<ISystemAudioDeviceFinder, SystemAudioDeviceRepository>()
            .AddSingleton<ISystemAudioDeviceWatcher, LinuxSystemAudioDeviceWatcher>()
            .AddSingleton<IDeviceContainerIdResolver, LinuxDeviceContainerIdResolver>()
            .AddSingleton<IDeviceConnectionService, DeviceConnectionService>()
            .AddSingleton<IDeviceConnectionManager, DeviceConnectionManager>()
            .AddSingleton<IBus, ConcurrentBus>()
            .AddSingleton<ISoftphonePluginManager, SoftphonePluginManager>()
            .AddSingleton<ISoftphonePluginLoader, SoftphonePluginLoader>()
            .AddSingleton<ISoftphonePluginsStateTracker, SoftphonePluginsStateTracker>()
            .AddSingleton<ISoftphonesRegistry>(_ => new SoftphonesRegistry())
            .AddSingleton<ISoftphoneProcessWatcher, SoftphoneProcessWatcher>()
            .AddSingleton<IProcessProvider, ProcessProvider>()
            .AddSingleton<IProcessEventWatcher, PollingProcessEventWatcher>();

    /// <summary>
    /// Builds an attached, online USB device with a fixed vendor id. The serial is the id minus its
    /// first four characters, so "PLT_BW3325" gives "BW3325".
    /// </summary>
    private static Device Device(string id, string name, string pid, DeviceType type) => new()
    {
        Vid = "047F",
        Pid = pid,
        DeviceId = id,
        SystemName = name,
        ProductName = name,
        SerialNumber = id[4..],
        DeviceType = type,
        Attached = true,
        State = DeviceState.Online,
        ConnectionDetails = [new ConnectionDetails { Type = DeviceConnection.USB, HandledBy = "ValnenexBus" }],
    };

    /// <summary>What the app reports to the service about calls, in order.</summary>
    private sealed class Reports : ConcurrentQueue<string>, ICallEventReporter
    {
        /// <summary>
        /// Call events are recorded by state name only, so the assertions compare names such as
        /// "Connected".
        /// </summary>
        public void ReportCallEvent(CallInfo callInfo) => Enqueue(callInfo.StateName.ToString());

        public void ReportInCallStateChanged(bool isInCall) => Enqueue($"InCall {isInCall}");

        public void ReportDeviceMuteStateChanged(string deviceId, bool isMuted) => Enqueue($"Muted {isMuted}");

        public void Dispose()
        {
        }
    }
}
