using CallControl.CallControlApp.Linux;
using CallControl.CallControlProvider;
using CallControl.Devices;
using CallControl.PluginLoader;
using CallControl.Services;
using CallControl.Services.LcsConnection;
using CallControl.Services.LcsEventHandler;
using CallControl.Softphones;
using CallControl.Utilities;
using IBus = LensControlService.Events.IBus;
using LensControlService.Events.Implementation;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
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
        using var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection([new("SystemAudioDevices:0", "Microphone (Poly Blackwire 3325)")]).Build())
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
            .AddSingleton<IProcessEventWatcher, PollingProcessEventWatcher>()
            .BuildServiceProvider();
        var connected = new TaskCompletionSource<string>();
        services.GetRequiredService<IDeviceConnectionService>().DeviceConnected += id => connected.TrySetResult(id);
        services.GetRequiredService<ILcsEventHandler>().Start();

        link.Connect();
        link.Deliver(new ClientRegistered { ServiceProductName = "Lens Control Service", ServiceVersion = "1.0" });
        Assert.Single(link.Sent.OfType<GetDeviceList>());
        link.Deliver(new DeviceList { Devices = [Device("PLT_BW3325", "Poly Blackwire 3325", "C056", DeviceType.Headset), Device("PLT_P15", "Poly Studio P15", "92B3", DeviceType.Camera)] });

        Assert.Equal("PLT_BW3325", await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(["PLT_BW3325"], services.GetRequiredService<IDeviceConnectionService>().GetConnectedDeviceIds());
    }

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
}
