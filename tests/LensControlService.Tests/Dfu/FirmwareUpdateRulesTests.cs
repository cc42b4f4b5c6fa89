/*
 * Checks three firmware-update rules, each on a small hand-built setup. The resolver test gives
 * TargetFirmwareResolver one fixed stepped release and then a per-device postpone policy. It
 * checks which source and versions come out and how they compare with the installed 1.4.0. The
 * recovery test talks to StuckDfuRecoveryBackgroundService only through a ConcurrentBus
 * subscription, publishing device states and counting the schedule requests that come back. The
 * window test drives AutomaticFirmwareUpdater on a FakeTimeProvider, so the maintenance window
 * opens by advancing virtual time instead of waiting for it.
 */
using System.Collections.Concurrent;
using LensControlService.Devices;
using LensControlService.DfuExecution;
using LensControlService.DfuExecution.Configuration;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.DfuValidation;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.Tests.Dfu;

/// <summary>
/// The rules that firmware updates rest on: the target of a stepped upgrade and of a policy, the stuck-DFU
/// recovery's retry limit and the maintenance window of the Room updater.
/// </summary>
public class FirmwareUpdateRulesTests
{
    /// <summary>
    /// Answers every lookup with the same stepped release, whatever product or version is asked
    /// for; the available list is empty and the reported current version is the release's own.
    /// </summary>
    private sealed class SteppedCatalog(SteppedFirmwareInfo newer) : IFirmwareVersionGetter
    {
        public Task<(List<FirmwareInfo> availableFirmwareVersions, string currentVersion)> GetAvailableFirmwareVersions(string lensProductId) =>
            Task.FromResult((new List<FirmwareInfo>(), newer.Version));

        public Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion, bool isDirectVersionLookup = false) =>
            Task.FromResult(newer);

        public Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId, string currentFirmwareVersion) => Task.FromResult(newer);
    }

    /// <summary>
    /// Fixed client context whose properties are all constants, so the recovery service sees the
    /// same room context on every check.
    /// </summary>
    private sealed class Room : IClientContextProvider
    {
        public Context Context => Context.RoomPcMtr;
        public bool IsRoom => true;
        public bool IsLensDesktop => false;
        public bool IncludeAllDevices => false;
        public string ProxyAgent => "";
        public string AppName => "MTR_APP";
        public string Pid => "MTR";
        public string Family => "";
        public string ProductVersion => "1.0.0";
    }

    [Fact]
    public async Task ASteppedUpgradeTargetsItsFirstStepAndEndsAtItsLastAndAPolicyVersionOverridesIt()
    {
        // The release steps through 1.5.0 then 1.6.0 and downloads 1.5.0 first; the options are
        // left at their defaults.
        var resolver = new TargetFirmwareResolver(
            new SteppedCatalog(new SteppedFirmwareInfo { Version = "1.5.0", SteppedVersionList = ["1.5.0", "1.6.0"], Url = "1.5.0/dfu.zip" }),
            Options.Create(new LensOptions()), NullLogger<TargetFirmwareResolver>.Instance);
        var device = new DeviceData { DeviceId = "headset", LensProductId = "AC27", FirmwareVersion = "1.4.0" };

        // No policies and no IoT connection, so the catalog decides: the immediate target is the
        // first step, 1.5.0, and the final target is the last step, 1.6.0.
        var stepped = await resolver.ResolveTargetFirmwareInfoAsync(device, [], "1.4.0", new(), ld2ConnectedIot: false);
        Assert.Equal((TargetFirmwareSource.Cloud, "1.5.0", "1.6.0"), (stepped.Source, stepped.ImmediateTargetVersion, stepped.FinalTargetVersion));
        // The comparison is made against the immediate target: 1.5.0 is Higher than the installed
        // 1.4.0.
        Assert.Equal(VersionComparisonResult.Higher, resolver.ProcessFirmwareVersionComparison(device, "1.4.0", stepped).ComparisonResult);

        // The policy is keyed by device id and pins 1.3.0 instead of the latest.
        var policies = new ConcurrentDictionary<string, PostponeUpdateData> { ["headset"] = new() { UseLatest = false, Version = "1.3.0" } };
        List<DFUWarning> statuses = [];
        // With ld2ConnectedIot true the policy wins over the catalog, and the resolver adds its
        // warning to the list passed in.
        var policy = await resolver.ResolveTargetFirmwareInfoAsync(device, statuses, "1.4.0", policies, ld2ConnectedIot: true);
        Assert.Equal((TargetFirmwareSource.Policy, "1.3.0"), (policy.Source, policy.ImmediateTargetVersion));
        // 1.3.0 is Lower than the installed 1.4.0, so the policy target is a downgrade.
        Assert.Equal(VersionComparisonResult.Lower, resolver.ProcessFirmwareVersionComparison(device, "1.4.0", policy).ComparisonResult);
        Assert.Contains(DFUWarning.UserInPolicyExperience, statuses);
        // The same policy with ld2ConnectedIot false makes resolution throw instead of falling
        // back to the catalog target.
        await Assert.ThrowsAnyAsync<Exception>(() => resolver.ResolveTargetFirmwareInfoAsync(device, [], "1.4.0", policies, ld2ConnectedIot: false));
    }

    [Fact]
    public async Task StuckDfuRecoverySchedulesAnUpdateAtMostItsRetryLimitTimes()
    {
        // One real bus links the probe and the service; the probe's loop has to run for its
        // handler to see the service's requests, hence the unawaited WaitForEventsAsync.
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        var probe = bus.Subscribe("test");
        var requested = new ConcurrentQueue<ScheduleDfuRequested>();
        probe.RegisterBlocking<ScheduleDfuRequested>(requested.Enqueue);
        using var stop = new CancellationTokenSource();
        _ = probe.WaitForEventsAsync(stop.Token);
        // The retry limit is 2, and that number is checked below.
        using var recovery = new StuckDfuRecoveryBackgroundService(NullLogger<StuckDfuRecoveryBackgroundService>.Instance,
            Options.Create(new DfuOptions { MaxStuckDfuRecoveryRetryAttempts = 2 }), new Room(), bus);
        // Started before anything is published, so its handling is running when the states arrive.
        await recovery.StartAsync(CancellationToken.None);

        // Four entries into StuckDfuMode, two of them after the device was Online again. Only two
        // requests are allowed in total, so going Online does not reset the retry count: otherwise
        // the later entries would add more.
        foreach (var state in new[] { DeviceState.StuckDfuMode, DeviceState.StuckDfuMode, DeviceState.Online, DeviceState.StuckDfuMode, DeviceState.Online, DeviceState.StuckDfuMode })
        {
            probe.Publish(new DeviceUpdated { Properties = new DeviceData { DeviceId = "camera", State = state } });
        }

        // Fixed wait for the bus to deliver all six states and for the service to react; the count
        // is then read once.
        await Task.Delay(500);
        // Only requests for this device that run at once and silently are counted.
        Assert.Equal(2, requested.Count(r => r.DeviceId == "camera" && r.IsTimeToExecuteDfu && r.SilentUpdate));
        await recovery.StopAsync(CancellationToken.None);
        // Ends the probe's event loop started above.
        stop.Cancel();
    }

    [Theory]
    [InlineData("01:00:00", "03:00:00")]
    [InlineData("23:00:00", "03:00:00")]
    public async Task TheRoomUpdaterUpdatesDevicesOnlyInsideItsMaintenanceWindow(string start, string end)
    {
        // A full host supplies the catalog-backed getter, the updaters and the databases that the
        // updater takes.
        await using var host = new StartedHost($"--Lens:ProductCatalogPath={FirmwareUpdateHost.Catalog}");
        // The virtual clock starts at 12:00 UTC, outside both windows; the local zone is set to
        // UTC so the window times are read against that same clock.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero));
        time.SetLocalTimeZone(TimeZoneInfo.Utc);
        // The window comes from the theory data, and the check runs every hour of virtual time.
        using var updater = new AutomaticFirmwareUpdater(NullLogger<AutomaticFirmwareUpdater>.Instance, host.Get<IFirmwareVersionGetter>(),
            host.Get<ISoftwareComponentUpdater>(), host.Get<ILensControlServiceUpdater>(), host.Get<IKeyValueDatabase>(), host.Get<IObjectDatabase>(),
            Options.Create(new AutomaticUpdateWindowOptions { StartTime = start, EndTime = end, CheckInterval = "01:00:00", DisableUpdate = true }),
            new DeviceBlockingState(NullLogger<DeviceBlockingState>.Instance), new ConstantsOptions(), time);
        // The device is known at 1.4.0, below the catalog's newest firmware.
        updater.AddOrUpdateDeviceFirmwareVersion("headset", new DeviceData { DeviceId = "headset", LensProductId = "AC27", FirmwareVersion = "1.4.0" });
        var requested = new ConcurrentQueue<ScheduleDfuRequested>();
        // Requests are caught from the updater's own event, not from the bus.
        updater.ExecuteDfuRequestedNow += (_, e) => requested.Enqueue(e.ScheduledDfuData);
        using var stop = new CancellationTokenSource();

        updater.Start(stop.Token);
        await Task.Delay(500);
        // At 12:00 neither window is open, so no request may have been raised yet.
        Assert.Empty(requested);
        // 12:00 plus 13.5 hours is 01:30 the next day. That is inside 01:00–03:00, and inside
        // 23:00–03:00, which wraps past midnight.
        time.Advance(TimeSpan.FromHours(13.5));
        // Polls in real time for up to ten seconds, since the timer callback runs asynchronously
        // after the virtual advance.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); requested.IsEmpty && DateTime.UtcNow < deadline; await Task.Delay(20))
        {
        }

        // Single throws if more than one request was raised; the one request targets the catalog's
        // newest firmware, 1.5.2.
        Assert.Equal(("headset", "1.5.2"), (requested.Single().DeviceId, requested.Single().FirmwareVersion));
        stop.Cancel();
        await updater.StopAsync();
    }
}
