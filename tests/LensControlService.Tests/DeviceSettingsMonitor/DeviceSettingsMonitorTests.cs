using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.Tests.DeviceSettingsMonitor;

/// <summary>
/// The settings monitor of a Room PC as the service's start joins it, polling the participant count of the PolyBus
/// stand-in's camera (every "Participant Count Interval", 2 s there).
/// </summary>
public class DeviceSettingsMonitorTests
{
    private sealed record RoomContext : IClientContextProvider
    {
        public Context Context => Context.RoomPcMtr;
        public bool IsRoom => true;
        public bool IsLensDesktop => false;
        public bool IncludeAllDevices => false;
        public string ProxyAgent => "";
        public string AppName => "MTR_APP";
        public string Pid => "MTR";
        public string Family => "Room PC Family";
        public string ProductVersion => "";
    }

    [Fact]
    public async Task ARoomCamerasParticipantCountIsReportedOncePerChange()
    {
        await using var host = new StartedHost(services => services.AddSingleton<IClientContextProvider, RoomContext>(), "--SettingsMonitoring:Enabled=true");
        await host.StartAsync(typeof(DeviceAttached), typeof(DeviceFaceTrackingUpdated));
        var camera = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Studio P15 Camera");
        await host.WaitFor<DeviceFaceTrackingUpdated>(e => e.Count == 0);

        await Task.Delay(TimeSpan.FromSeconds(2.5));
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = camera.Properties.DeviceId, SettingName = "Participant Count", SettingValue = "3" });

        var reported = await host.WaitFor<DeviceFaceTrackingUpdated>(e => e.Count == 3);
        Assert.Equal(camera.Properties.LensDeviceId, reported.DeviceId);
        Assert.Single(host.Events<DeviceFaceTrackingUpdated>(), e => e.Count == 0);
    }
}
