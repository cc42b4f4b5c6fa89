/*
 * Starts the service host with configuration arguments and a list of event types to watch, then
 * waits for events published on its bus. One test reads a room camera's participant count. Another
 * swaps in a monitor provider that is found late to show that a camera read earlier still gets
 * polled. The last uses short intervals to check that the dock telemetry monitor polls repeatedly
 * but sets the dock clock only once.
 */
using LensControlService.DeviceLibraries;
using LensControlService.DeviceSettingsMonitor;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Tests.DeviceSettingsMonitor;

/// <summary>
/// The settings monitors as the service's start joins them: a Room PC's, polling the participant count of the PolyBus
/// stand-in's camera (every "Participant Count Interval", 2 s there), and the docks' telemetry monitor.
/// </summary>
public class DeviceSettingsMonitorTests
{
    /// <summary>
    /// Reports a Room PC context with IsRoom true, which the room-PC participant-count monitor
    /// needs.
    /// </summary>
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
        // Settings monitoring is enabled through a command-line style configuration argument.
        await using var host = new StartedHost(services => services.AddSingleton<IClientContextProvider, RoomContext>(), "--SettingsMonitoring:Enabled=true");
        await host.StartAsync(typeof(DeviceAttached), typeof(DeviceFaceTrackingUpdated));
        var camera = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Studio P15 Camera");
        // The first report is the camera's initial count of 0.
        await host.WaitFor<DeviceFaceTrackingUpdated>(e => e.Count == 0);

        // 2.5 s exceeds the 2 s poll interval, so at least one poll with an unchanged count has
        // run before the count changes.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        // Changes the camera's participant count to 3 through a setting update request.
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = camera.Properties.DeviceId, SettingName = "Participant Count", SettingValue = "3" });

        var reported = await host.WaitFor<DeviceFaceTrackingUpdated>(e => e.Count == 3);
        // The report carries the camera's Lens device id, not its bus device id.
        Assert.Equal(camera.Properties.LensDeviceId, reported.DeviceId);
        // Despite the extra polls, the count of 0 was reported only once.
        Assert.Single(host.Events<DeviceFaceTrackingUpdated>(), e => e.Count == 0);
    }

    /// <summary>The service's own monitors, found only once the given condition holds (or after 10 s).</summary>
    private sealed class LateMonitors(Func<bool> foundWhen) : ISettingMonitorProvider
    {
        /// <summary>
        /// Blocks until the condition holds or 10 s pass, waits another 500 ms, then hands over the
        /// monitors the reflection provider finds. The service therefore gets its monitors only
        /// after the camera was already read.
        /// </summary>
        public IReadOnlyCollection<SettingMonitorBase> CreateMonitors()
        {
            SpinWait.SpinUntil(foundWhen, TimeSpan.FromSeconds(10));
            Thread.Sleep(500);
            return new ReflectionSettingMonitorProvider().CreateMonitors();
        }
    }

    [Fact]
    public async Task ACameraReadBeforeTheMonitorsAreFoundIsStillPolled()
    {
        // Declared first so the condition lambda can refer to the host, which it only evaluates
        // after the host is assigned.
        StartedHost? host = null;
        await using var started = host = new StartedHost(services =>
        {
            services.AddSingleton<IClientContextProvider, RoomContext>();
            // Removes the service's registration so the copy built below, with LateMonitors, is
            // the only one.
            services.Remove(services.Single(d => d.ImplementationType == typeof(DeviceSettingsIntermittentMonitorService)));
            services.AddHostedService(provider => new DeviceSettingsIntermittentMonitorService(
                provider.GetRequiredService<ILogger<DeviceSettingsIntermittentMonitorService>>(), provider.GetRequiredService<IBus>(),
                provider.GetRequiredService<IClientContextProvider>(), provider.GetRequiredService<IDeviceOperations>(),
                provider.GetRequiredService<IOptions<SettingsMonitoringOptions>>(),
                new LateMonitors(() => host!.Events<DeviceSettingsMetadataRead>().Any(e => e.DeviceId == "PLT_P15C00342"))));
        }, "--SettingsMonitoring:Enabled=true");
        await host.StartAsync(typeof(DeviceSettingsMetadataRead), typeof(DeviceFaceTrackingUpdated));

        // The face-tracking report still arrives even though the camera was read before the
        // monitors existed.
        await host.WaitFor<DeviceFaceTrackingUpdated>(e => e.DeviceId == "P15C00342");
    }

    [Fact]
    public async Task APluggedInDocksTelemetryIsReadEachPollAndItsClockSetOnce()
    {
        const string DockPath = "usb:03F0:0488:1-1.5";
        const string Monitor = "--Lens:DocksTelemetrySettingsMonitor:";
        // The dock is polled every 0.5 s and may drift up to 60 s. Time synchronization retries
        // every 0.5 s, at most 3 times.
        await using var host = new StartedHost(
            $"{Monitor}Enabled=true", $"{Monitor}PollingIntervalSeconds=0.5", $"{Monitor}MaxAcceptableDockTimeDriftSeconds=60",
            $"{Monitor}DockTimeSynchronizationRetryIntervalSeconds=0.5", $"{Monitor}MaxDockTimeSynchronizationAttempts=3");
        await host.StartAsync(typeof(DeviceAttached));
        // Waits for the first device to attach before the dock is plugged in.
        await host.WaitFor<DeviceAttached>();
        host.Bus.Attach(DockPath);
        await host.WaitFor<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == DockPath);

        // Counts the recorded bus requests that match a method, the dock's path and a setting
        // name.
        int Requests(string method, string setting) =>
            host.Bus.Requests.Count(r => (string?)r["method"] == method && (string?)r["device_id"] == DockPath && (string?)r["params"]?["name"] == setting);
        // Polls every 50 ms for up to 20 s until the PCM snapshot has been read four times.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); Requests("GET", "Get PCM Snapshot Data") < 4; await Task.Delay(50))
        {
            Assert.True(DateTime.UtcNow < deadline, "the dock's telemetry was not polled");
        }

        Assert.True(Requests("GET", "Get Snapshot Data") >= 4);
        // Exactly one SET of the dock time over several polls: the clock is set once.
        Assert.Equal(1, Requests("SET", "Dock Time"));
        var clock = await host.Get<IDeviceOperations>().GetSettingAsync(DockPath, "Dock Time");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The clock read back must fall within 60 s of now, the configured maximum drift.
        Assert.InRange(clock.ValueLong!.Value, now - 60, now + 60);
    }
}
