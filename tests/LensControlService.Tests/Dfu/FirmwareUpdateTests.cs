/*
 * Runs firmware updates end to end against a fully started service. A socket client or bus events
 * send the requests, and the test waits for the messages or events the service sends back.
 * FirmwareUpdateHost starts the host on the local catalog by default. Given a started
 * LensCloudProcess's settings, it starts the host against the cloud instead, and extra
 * command-line settings change delays, flavor and policies. Firmware packages are built on the fly
 * by FirmwareUpdateHost.Package from an anonymous description. Tests that run several updates in a
 * row wait until none is running before sending the next.
 */
using System.Collections.Concurrent;
using System.Reflection;
using LensControlService.Devices;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Tests.CloudConnectivity;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using ClientRegistered = LensControlService.LensServiceApi.Messages.ClientRegistered;
using DeviceSettingUpdated = LensControlService.Events.Devices.Settings.DeviceSettingUpdated;

namespace LensControlService.Tests.Dfu;

/// <summary>
/// Firmware updates as the service's start joins them: availability, the updater stand-in's runs, postpone and
/// cancel, over the PolyBus stand-in and the local product catalogue (or the Lens cloud stand-in).
/// </summary>
public class FirmwareUpdateTests
{
    /// <summary>
    /// Builds a socket client that queues every received message of four types. The registration is
    /// sent from the Connected handler, so every connect registers again.
    /// </summary>
    private static JsonSocketClient Connect(StartedHost host, ConcurrentQueue<JsonMessage> received)
    {
        Assembly.Load("Messages");
        var client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, host.Get<IKeyValueDatabase>());
        var registration = new RegisterClient { Name = "firmware test" };
        // Adds a local handler for T and the matching subscription to the registration together,
        // so the registration carries every type that gets handled.
        void Receive<T>() where T : JsonMessage
        {
            client.RegisterMessageHandler<T>(received.Enqueue);
            registration.SubscribeTo<T>();
        }

        Receive<ClientRegistered>();
        Receive<DeviceList>();
        Receive<DeviceDFUStatus>();
        Receive<DfuExecutionStatus>();
        client.Connected += () => client.Send(registration);
        client.Start();
        return client;
    }

    /// <summary>
    /// Delegates to the socket server tests' helper, waiting for a queued message of type T that
    /// matches.
    /// </summary>
    private static Task<T> WaitFor<T>(ConcurrentQueue<JsonMessage> received, Func<T, bool> match) => SocketServer.SocketServerTests.WaitFor(received, match);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AClientSeesNewerFirmwareUpdatesTheHeadsetAndASecondUpdateIsNotNeeded(bool fromTheCloud)
    {
        // Created in both runs so the using disposes it, but started only for the cloud run.
        using var cloud = new LensCloudProcess();
        if (fromTheCloud)
        {
            await cloud.StartAsync();
        }

        // For the cloud run the cloud's settings are passed, connectivity is switched on and the
        // wait for policies is set to zero seconds.
        await using var started = await FirmwareUpdateHost.StartAsync(fromTheCloud
            ? [.. cloud.ServiceSettings, "--Lens:DisableCloudConnectivity=false", "--Dfu:AwaitForPoliciesMaxLengthInSeconds=0"]
            : []);
        var received = new ConcurrentQueue<JsonMessage>();
        var client = Connect(started.Host, received);
        // Nothing is sent until the service confirms the registration and its subscriptions.
        await WaitFor<ClientRegistered>(received, _ => true);

        // From the cloud, the update goes by the stepping release 1.5.0, downloaded from the cloud, and then on by
        // itself to 1.5.2.
        client.Send(new GetAvailableNewerDFU());
        await WaitFor<DeviceDFUStatus>(received, s => s.DeviceId == started.HeadsetId && s.Version == "1.5.2" && s.Statuses.Contains(DFUWarning.IsNewerFirmwareAvailable));
        client.Send(new ScheduleDfu { DeviceId = started.HeadsetId, DfuType = DfuExecutionType.Latest });
        // Progress 50 from the updater has to show up before completion does.
        await WaitFor<DfuExecutionStatus>(received, s => s.DeviceId == started.HeadsetId && s.Progress == "50");
        await WaitFor<DfuExecutionStatus>(received, s => s.DeviceId == started.HeadsetId && s.Status == DfuStatus.Completed);
        // The headset restarted with 1.5.2, the newest firmware, which the device list shows.
        await WaitFor<DeviceDFUStatus>(received, s => s.DeviceId == started.HeadsetId && s.Version == "1.5.2" && s.Statuses.Contains(DFUWarning.IsDeviceFirmwareSameAsNewestAvailable));
        // The device list is asked for explicitly, so the new version is checked in a fresh list
        // rather than an earlier one.
        client.Send(new GetDeviceList());
        await WaitFor<DeviceList>(received, l => l.Devices.Any(d => d.DeviceId == started.HeadsetId && d.FirmwareVersion == "1.5.2"));

        // The catalogue offers its firmware again, which the headset already runs.
        if (!fromTheCloud)
        {
            // Lets the previous update finish before the next request.
            await started.WaitUntilNoDfuRunsAsync();
            client.Send(new ScheduleDfu { DeviceId = started.HeadsetId, DfuType = DfuExecutionType.Latest });
            // The headset already runs 1.5.2, so the second Latest request is answered NotNeeded.
            await WaitFor<DfuExecutionStatus>(received, s => s.DeviceId == started.HeadsetId && s.Status == DfuStatus.NotNeeded);
        }
        else
        {
            // The user picks an older release from the cloud's list by its id, which is installed: the headset restarts
            // with 1.3.1, for which a newer firmware is offered.
            await started.WaitUntilNoDfuRunsAsync();
            // Drops earlier messages so the waits below match only replies to this request.
            received.Clear();
            // The firmware id names one release from the cloud's list instead of asking for the
            // latest.
            client.Send(new ScheduleDfu { DeviceId = started.HeadsetId, DfuType = DfuExecutionType.UserSelected, FirmwareId = "ac27-1.3.1" });
            await WaitFor<DfuExecutionStatus>(received, s => s.DeviceId == started.HeadsetId && s.Status == DfuStatus.Completed);
            await WaitFor<DeviceDFUStatus>(received, s => s.DeviceId == started.HeadsetId && s.Statuses.Contains(DFUWarning.IsNewerFirmwareAvailable));
            client.Send(new GetDeviceList());
            await WaitFor<DeviceList>(received, l => l.Devices.Any(d => d.DeviceId == started.HeadsetId && d.FirmwareVersion == "1.3.1"));
        }

        // An older firmware file of the user's own is installed, and no update follows it.
        await started.WaitUntilNoDfuRunsAsync();
        received.Clear();
        // A custom package at 1.4.0 with no run time, below the newest 1.5.2.
        client.Send(new ScheduleDfu { DeviceId = started.HeadsetId, DfuType = DfuExecutionType.CustomFile, FirmwareFile = FirmwareUpdateHost.Package(new { version = "1.4.0", seconds = 0 }) });
        await WaitFor<DfuExecutionStatus>(received, s => s.DeviceId == started.HeadsetId && s.Status == DfuStatus.Completed);
        await WaitFor<DeviceDFUStatus>(received, s => s.DeviceId == started.HeadsetId && s.Statuses.Contains(DFUWarning.IsNewerFirmwareAvailable));
        // Five seconds give any follow-up update time to be scheduled; since the clear, only this
        // request's Scheduled status may appear.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.Single(received.OfType<DfuExecutionStatus>(), s => s.Status == DfuStatus.Scheduled);

        client.Stop();
    }

    [Fact]
    public async Task TheHeadsetsLanguagesAreItsFirmwaresAndOneOfThemIsInstalledByAnUpdate()
    {
        using var cloud = new LensCloudProcess();
        await cloud.StartAsync();
        await using var started = await FirmwareUpdateHost.StartAsync([.. cloud.ServiceSettings, "--Lens:DisableCloudConnectivity=false", "--Dfu:AwaitForPoliciesMaxLengthInSeconds=0"]);
        var host = started.Host;
        // The attached headset object is read directly, not through a client.
        var headset = host.Get<IDevicesRepository>().GetAttachedDevice(started.HeadsetId);

        // Reading the setting asks for the languages of the headset's firmware, 1.4.0, whose release has two.
        var language = await headset.GetSettingAsync("Language Selection", CancellationToken.None);
        // Rereads the setting for up to 20 seconds until it offers both languages, since the list
        // fills in after the first read.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); language.Meta.PossibleValues.Count < 2; language = await headset.GetSettingAsync("Language Selection", CancellationToken.None))
        {
            Assert.True(DateTime.UtcNow < deadline, "the firmware's languages did not arrive");
            await Task.Delay(50);
        }

        Assert.Equal(["English US", "German"], language.Meta.PossibleValues);
        // Choosing German has to lead to a firmware update, which the next line waits for.
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = started.HeadsetId, SettingName = "Language Selection", SettingValue = "German" });
        var scheduled = await host.WaitFor<ScheduleDfuRequested>(r => r.DeviceId == started.HeadsetId);
        // The update reinstalls the running 1.4.0 and carries the chosen language's id.
        Assert.Equal(("1.4.0", "1031"), (scheduled.FirmwareVersion, scheduled.LanguageId));
        // The test ends only when that request has completed.
        await host.WaitFor<DfuStatusChanged>(s => s.DfuRequestId == scheduled.Id && s.ScheduleStatus == DfuStatus.Completed);
    }

    [Fact]
    public async Task APostponedUpdateIsOfferedAsPostponedAndACancelledOneNeverRuns()
    {
        // Adds three seconds before an update starts, so the cancel can arrive while the request
        // is still Preparing.
        await using var started = await FirmwareUpdateHost.StartAsync("--StandaloneDfu:AdditionalDelayBeforeDfuInSeconds=3");
        var received = new ConcurrentQueue<JsonMessage>();
        var client = Connect(started.Host, received);
        await WaitFor<ClientRegistered>(received, _ => true);

        client.Send(new PostponeDfu { DeviceId = started.HeadsetId });
        await WaitFor<DeviceDFUStatus>(received, s => s.DeviceId == started.HeadsetId && s.Statuses.Contains(DFUWarning.Postponed));

        client.Send(new ScheduleDfu { DeviceId = started.HeadsetId, DfuType = DfuExecutionType.Latest });
        // Takes the request id from the first Preparing status.
        var scheduled = await WaitFor<DfuExecutionStatus>(received, s => s.Status == DfuStatus.Preparing);
        client.Send(new CancelDfu { DfuRequestId = scheduled.DfuRequestId });
        await WaitFor<DfuExecutionStatus>(received, s => s.DfuRequestId == scheduled.DfuRequestId && s.Status == DfuStatus.Cancelled);
        // Four seconds exceed the three-second extra delay, so an update that kept going would
        // have reported InProcess by now.
        await Task.Delay(TimeSpan.FromSeconds(4));
        Assert.DoesNotContain(received.OfType<DfuExecutionStatus>(), s => s.DfuRequestId == scheduled.DfuRequestId && s.Status == DfuStatus.InProcess);
        client.Stop();
    }

    [Fact]
    public async Task TheUpdatersExitCodesAndOutputBecomeTheUpdatesStatuses()
    {
        await using var started = await FirmwareUpdateHost.StartAsync();
        var host = started.Host;

        // Publishes a custom-file request on the bus and waits for the status that carries the
        // updater's exit code, then checks that status. It then waits until the request ends as
        // Completed or Failed, so the next call starts on a quiet device.
        async Task<DfuStatusChanged> UpdateAsync(string firmwareFile, DfuStatus expected, string languageId = "")
        {
            await started.WaitUntilNoDfuRunsAsync();
            // A fresh id per call keeps the waits from matching an earlier request's statuses.
            var id = Guid.NewGuid();
            host.Publish(new ScheduleDfuRequested
            {
                Id = id, DeviceId = started.HeadsetId, DfuType = DfuExecutionType.CustomFile, FirmwareFile = firmwareFile,
                LanguageId = languageId, IsTimeToExecuteDfu = true,
            });
            var status = await host.WaitFor<DfuStatusChanged>(s => s.DfuRequestId == id && s.ExecutorReturn is not null);
            Assert.Equal(expected, status.ScheduleStatus);
            await host.WaitFor<DfuStatusChanged>(s => s.DfuRequestId == id && s.ScheduleStatus is DfuStatus.Completed or DfuStatus.Failed);
            return status;
        }

        // A package at the headset's own 1.4.0: exit code 42 comes with NotNeeded.
        Assert.Equal(42, (await UpdateAsync(FirmwareUpdateHost.Package(new { version = "1.4.0", seconds = 0 }), DfuStatus.NotNeeded)).ExecutorReturn);
        // A package with only en-US, asked for fr-FR: exit code 49 comes with
        // FirmwareMissingLanguage.
        Assert.Equal(49, (await UpdateAsync(FirmwareUpdateHost.Package(new { version = "1.5.2", languages = new[] { "en-US" }, seconds = 0 }), DfuStatus.FirmwareMissingLanguage, "fr-FR")).ExecutorReturn);
        // A file named like a package but holding plain text makes the updater exit with 1,
        // reported as a generic failure.
        string notAPackage = Path.Combine(Directory.CreateTempSubdirectory("lcs-firmware-").FullName, "dfu.zip");
        File.WriteAllText(notAPackage, "not a zip archive");
        var failed = await UpdateAsync(notAPackage, DfuStatus.Failed);
        Assert.Equal((1, DfuFailedInProcessEvents.GenericDfuFailure), (failed.ExecutorReturn, failed.DfuFailedInProcessStatus));

        // With replug set, exit code 0 gives Finished. Progress then reaches 100, and a replug
        // request carrying the same id follows.
        var finished = await UpdateAsync(FirmwareUpdateHost.Package(new { version = "1.5.2", replug = true, seconds = 0 }), DfuStatus.Finished);
        Assert.Equal(0, finished.ExecutorReturn);
        await host.WaitFor<DfuStatusChanged>(s => s.DfuRequestId == finished.DfuRequestId && s.Progress == "100");
        await host.WaitFor<DeviceRequestedToBeReplugged>(r => r.RequestId == finished.DfuRequestId);
        // The failed request was reported Failed exactly once across all the later runs.
        Assert.Single(host.Events<DfuStatusChanged>(), s => s.DfuRequestId == failed.DfuRequestId && s.ScheduleStatus == DfuStatus.Failed);
    }

    [Fact]
    public async Task ACallOrALowBatteryBlocksTheUpdateAndAPolicyLimitsThePostpones()
    {
        await using var started = await FirmwareUpdateHost.StartAsync("--Service:ConfigurationFlavor=Lens Desktop");
        var host = started.Host;
        string headset = started.HeadsetId;
        // First waits for the plain newer-firmware answer, so the warnings added below are the
        // only change.
        await host.WaitFor<DeviceDFUStatusResponse>(s => s.DeviceId == headset && s.Statuses.Contains(DFUWarning.IsNewerFirmwareAvailable));

        // A check that is running when the state changes misses it: ask again until the answer shows it.
        async Task RecheckUntilAsync(params DFUWarning[] warnings)
        {
            // Searches every recorded response, old ones included, for one carrying all the given
            // warnings, asking again every 300 ms for up to 20 seconds.
            for (var deadline = DateTime.UtcNow.AddSeconds(20); !host.Events<DeviceDFUStatusResponse>().Any(s => s.DeviceId == headset && warnings.All(s.Statuses.Contains)); await Task.Delay(300))
            {
                Assert.True(DateTime.UtcNow < deadline, $"no {string.Join(", ", warnings)} was reported");
                host.Publish(new GetAvailableNewerDFURequest { DeviceId = headset });
            }
        }

        // The call is ended before the battery is made low, so each check has a single cause.
        host.Publish(new SoftphoneInCallUpdated { InCall = true });
        await RecheckUntilAsync(DFUWarning.CallInProgressError);
        host.Publish(new SoftphoneInCallUpdated { InCall = false });
        // Low battery is reported for this device alone, then restored so the postpone part below
        // runs unblocked.
        host.Publish(new DfuBatterySufficiencyChanged { DeviceId = headset, Sufficient = false });
        await RecheckUntilAsync(DFUWarning.BatteryLowError);
        host.Publish(new DfuBatterySufficiencyChanged { DeviceId = headset, Sufficient = true });

        // Lens Desktop registered with the cloud, a policy that allows one postpone: the first postpones, the second updates.
        host.Publish(new ApplicationDeviceRegistered { ApplicationId = "lens-desktop", Component = "Lens Desktop" });
        // The policy allows one postpone and targets the latest firmware.
        host.Publish(new PoliciesUpdatePostponeChanged { DeviceId = headset, LensDeviceId = "lens-headset", AllowUpdatePostponeTimes = 1, UseLatest = true });
        host.Publish(new PostponeDFURequested { DeviceId = headset });
        await RecheckUntilAsync(DFUWarning.Postponed, DFUWarning.UserInPolicyExperience);
        // The one allowed postpone must not lead to an update request.
        Assert.DoesNotContain(host.Events<ScheduleDfuRequested>(), r => r.DeviceId == headset);
        host.Publish(new PostponeDFURequested { DeviceId = headset });
        // The second postpone goes past the allowance, so an update is requested and marked as
        // asked for by the policy.
        await host.WaitFor<ScheduleDfuRequested>(r => r.DeviceId == headset && r.PolicyRequested);
    }

    [Fact]
    public async Task ACameraUpdateThatFailsBeforeItStartsLeavesTheCameraOutOfDfuMode()
    {
        // The local catalogue has no firmware for the Studio P15, which the device library puts in DFU mode.
        await using var started = await FirmwareUpdateHost.StartAsync();
        var host = started.Host;
        // Finds the camera by the product name the device library reports.
        string camera = (await host.WaitFor<LensControlService.Events.DeviceAttached>(e => e.Properties.ProductName == "Poly Studio P15 Camera")).Properties.DeviceId;

        var id = Guid.NewGuid();
        host.Publish(new ScheduleDfuRequested { Id = id, DeviceId = camera, DfuType = DfuExecutionType.Latest, IsTimeToExecuteDfu = true });
        // With no firmware in the catalog the request fails before any update runs.
        await host.WaitFor<DfuStatusChanged>(s => s.DfuRequestId == id && s.ScheduleStatus == DfuStatus.Failed);
        var devices = host.Get<IDevicesRepository>();
        // Polls the repository for up to 20 seconds until the camera is Online; a camera missing
        // from the list reads as not Online and keeps the loop going.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); devices.GetAttachedDevices().FirstOrDefault(d => d.DeviceId == camera)?.State != DeviceState.Online; await Task.Delay(100))
        {
            Assert.True(DateTime.UtcNow < deadline, "the camera stayed in DFU mode");
        }
    }

    [Fact]
    public async Task ALowBatteryInfoOfTheBluetoothHeadsetBlocksItsUpdate()
    {
        await using var started = await FirmwareUpdateHost.StartAsync();
        var host = started.Host;
        // Attaches the Bluetooth headset by the id string the bus takes.
        host.Bus.Attach("bt:047F:AC3B:0025B5A1C3E7");
        string headset = (await host.WaitFor<LensControlService.Events.DeviceAttached>(e => e.Properties.ProductName == "Poly Voyager Free 60")).Properties.DeviceId;

        // Sets the compound Battery Info setting to level 30; the setting-updated status confirms
        // the write.
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headset, SettingName = "Battery Info", SettingValueCompound = [new() { Name = "Level", Value = 30 }] });
        Assert.True((await host.WaitFor<DeviceSettingUpdated>(u => u.DeviceId == headset && u.SettingName == "Battery Info")).Status);
        // Polls until this headset reports BatteryLowError, so a level of 30 counts as too low.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !host.Events<DeviceDFUStatusResponse>().Any(s => s.DeviceId == headset && s.Statuses.Contains(DFUWarning.BatteryLowError)); await Task.Delay(300))
        {
            Assert.True(DateTime.UtcNow < deadline, "no BatteryLowError was reported");
            host.Publish(new GetAvailableNewerDFURequest { DeviceId = headset });
        }

        var id = Guid.NewGuid();
        host.Publish(new ScheduleDfuRequested { Id = id, DeviceId = headset, DfuType = DfuExecutionType.Latest, IsTimeToExecuteDfu = true });
        // The blocked request ends as DfuFailed, a status distinct from Failed.
        await host.WaitFor<DfuStatusChanged>(s => s.DfuRequestId == id && s.ScheduleStatus == DfuStatus.DfuFailed);
    }
}
