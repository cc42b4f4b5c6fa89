using System.Collections.Concurrent;
using LensControlService.DeviceLibraries;
using LensControlService.Devices;
using LensControlService.Devices.Favorites;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Events.Devices.Settings;

namespace LensControlService.Tests.Devices;

/// <summary>
/// The devices job as the service's start joins it: the device module over the device library and the PolyBus
/// stand-in with its sample devices (stubs/PolyBus/devices.json).
/// </summary>
public class DevicesTests
{
    /// <summary>
    /// Bus paths of the sample headset and of a speakerphone that only the detach test attaches.
    /// </summary>
    private const string HeadsetPath = "usb:047F:AC27:1-1.2";
    private const string SpeakerphonePath = "usb:047F:C05A:1-1.3";

    /// <summary>
    /// The event types the shared StartAsync passes to the host, the ones these tests wait for.
    /// </summary>
    private static readonly Type[] Recorded =
    [
        typeof(DeviceAttached), typeof(DeviceDetached), typeof(DevicesEnumerated), typeof(DeviceSettingValueRead),
        typeof(DeviceSettingUpdated),
    ];

    /// <summary>
    /// Returns the host undisposed, so each caller owns it and disposes it with await using; the id
    /// is the service's DeviceId, not the bus path.
    /// </summary>
    private static async Task<(StartedHost Host, string HeadsetId)> StartAsync()
    {
        var host = new StartedHost();
        await host.StartAsync(Recorded);
        var headset = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Blackwire 8225");
        return (host, headset.Properties.DeviceId);
    }

    [Fact]
    public async Task TheStandInsDevicesAreAttachedListedAndReadWithTheirSettings()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;

        await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Studio P15 Camera");
        await host.WaitFor<DevicesEnumerated>(e => e.DevicesProperties.Count == 2);
        var headset = host.Get<IDevicesRepository>().GetAttachedDevice(headsetId);
        Assert.Equal(HeadsetPath, headset.PrimaryConnectionBusDeviceId);
        var settings = await headset.GetSettingsAsync(CancellationToken.None);
        Assert.Contains(settings, s => s.Name == "Ringtone" && s.ValueEnum == "Sound 1");

        // A value request has no return value; the answer arrives as a DeviceSettingValueRead
        // event.
        host.Publish(new DeviceSettingValueRequested { DeviceId = headsetId, SettingName = "Sidetone Level" });
        var read = await host.WaitFor<DeviceSettingValueRead>(e => e.Setting.Name == "Sidetone Level");
        Assert.Equal(4, read.Setting.ValueInt);
    }

    [Fact]
    public async Task ASettingUpdateChangesTheDeviceAndComesBack()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;

        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headsetId, SettingName = "Ringtone", SettingValue = "Sound 3" });

        var updated = await host.WaitFor<DeviceSettingUpdated>(e => e.SettingName == "Ringtone");
        Assert.True(updated.Status, updated.ErrorDesc);
        // After a successful update the service reads the setting back and publishes it as a live
        // update that must show the new value.
        await host.WaitFor<DeviceSettingValueRead>(e => e.IsLiveUpdate && e.Setting.Name == "Ringtone" && e.Setting.ValueEnum == "Sound 3");
    }

    [Fact]
    public async Task RequestsTheDeviceRefusesFailThroughTheLibrarysResultCheck()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;

        // The device refuses 11 with an illegal-argument error. Both requests are published before
        // either answer is awaited, and each answer is matched by setting name.
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headsetId, SettingName = "Sidetone Level", SettingValue = "11" });
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headsetId, SettingName = "No Such Setting", SettingValue = "1" });

        var outOfRange = await host.WaitFor<DeviceSettingUpdated>(e => e.SettingName == "Sidetone Level");
        Assert.False(outOfRange.Status);
        Assert.Contains("illegal argument", outOfRange.ErrorDesc);
        var unknown = await host.WaitFor<DeviceSettingUpdated>(e => e.SettingName == "No Such Setting");
        Assert.False(unknown.Status);
        Assert.Contains("not supported", unknown.ErrorDesc);
        // The refused update left the setting at its original 4.
        var current = await host.Get<IDevicesRepository>().GetAttachedDevice(headsetId).GetSettingAsync("Sidetone Level", CancellationToken.None);
        Assert.Equal(4, current.ValueInt);
    }

    [Fact]
    public async Task ALockedSettingIsKeptFromUsersButNotFromPolicies()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;

        // A policy update with LockSetting both sets the value and locks the setting.
        host.Publish(new DeviceSettingUpdateRequested
        {
            DeviceId = headsetId, SettingName = "Ringtone", SettingValue = "Off", LockSetting = true, Source = UpdateRequestSource.Policy,
        });
        Assert.True((await host.WaitFor<DeviceSettingUpdated>(e => e.SettingName == "Ringtone")).Status);

        // Without Source set, this request is refused with a locked-by-policy error while the lock
        // holds.
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headsetId, SettingName = "Ringtone", SettingValue = "Sound 2" });
        // The !Status filter keeps the earlier successful Ringtone update from being taken for
        // this one.
        var refused = await host.WaitFor<DeviceSettingUpdated>(e => e.SettingName == "Ringtone" && !e.Status);
        Assert.Contains("locked by policy", refused.ErrorDesc);

        // A policy update still gets past the lock, and the live read confirms the new value
        // reached the device.
        host.Publish(new DeviceSettingUpdateRequested
        {
            DeviceId = headsetId, SettingName = "Ringtone", SettingValue = "Sound 2", Source = UpdateRequestSource.Policy,
        });
        await host.WaitFor<DeviceSettingValueRead>(e => e.IsLiveUpdate && e.Setting.ValueEnum == "Sound 2");
    }

    [Fact]
    public async Task ADetachedDeviceBecomesHistoricalAndAnAttachedOneJoins()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;
        await host.WaitFor<DevicesEnumerated>(e => e.DevicesProperties.Count == 2);

        host.Bus.Detach(HeadsetPath);
        host.Bus.Attach(SpeakerphonePath);

        var detached = await host.WaitFor<DeviceDetached>();
        Assert.Equal(headsetId, detached.Properties.DeviceId);
        await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Sync 20");
        var repository = host.Get<IDevicesRepository>();
        // A detached device stays in the historical list with Attached false and drops out of the
        // attached list. Looking it up as attached then throws ArgumentException.
        Assert.Contains(repository.GetHistoricalDevices(), d => d.DeviceId == headsetId && !d.Properties.Attached);
        Assert.DoesNotContain(repository.GetAttachedDevices(), d => d.DeviceId == headsetId);
        Assert.Throws<ArgumentException>(() => repository.GetAttachedDevice(headsetId));
    }

    [Fact]
    public async Task SwitchingFavouritesAppliesEachFavouritesCameraSettings()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;
        var camera = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Studio P15 Camera");
        string cameraId = camera.Properties.DeviceId;
        // UpdateFavoriteAsync takes a map from device id to bus path, here holding only the
        // camera.
        var cameras = new ConcurrentDictionary<string, string> { [cameraId] = camera.Properties.PrimaryConnectionBusDeviceId };
        var favorites = host.Get<IFavoritesProcessor>();
        var operations = host.Get<IDeviceOperations>();
        var settings = await operations.GetSettingsAsync(cameras[cameraId], true, CancellationToken.None);

        // The favourite is first created from the camera's current settings, before any switch.
        await favorites.GetOrCreateFavoriteAsync(cameraId, settings, CancellationToken.None);
        await favorites.UpdateFavoriteAsync(cameraId, FavoritesConstants.Favorites1, CancellationToken.None, cameras);
        // Saving Brightness 200 while Favorites1 is active, then switching to Favorites2 (128) and
        // back (200), shows that each favourite keeps and applies its own value.
        await favorites.SaveFavoriteSettingAsync(cameraId, "Brightness", "200", false, CancellationToken.None);
        await favorites.UpdateFavoriteAsync(cameraId, FavoritesConstants.Favorites2, CancellationToken.None, cameras);
        Assert.Equal(128, (await operations.GetSettingAsync(cameras[cameraId], "Brightness")).ValueInt);

        await favorites.UpdateFavoriteAsync(cameraId, FavoritesConstants.Favorites1, CancellationToken.None, cameras);
        Assert.Equal(200, (await operations.GetSettingAsync(cameras[cameraId], "Brightness")).ValueInt);
    }

    [Fact]
    public async Task ACallBlocksDeviceOperationsUntilItEnds()
    {
        var (host, _) = await StartAsync();
        await using var __ = host;
        var blockingState = host.Get<IDeviceBlockingState>();
        var unblocked = new TaskCompletionSource();
        // The unblock event completes this task; TrySetResult tolerates the event firing more than
        // once.
        blockingState.OnBlockingStateUnblocked += () => unblocked.TrySetResult();

        host.Publish(new SoftphoneInCallUpdated { InCall = true });
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // The call state takes effect asynchronously, so the test polls for up to 10 s until
        // operations are blocked.
        while (!await blockingState.IsBlockedAsync() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }

        // The in-call block is reported only when includeCallConnectedState is true; with false no
        // other reason remains.
        Assert.NotNull(await blockingState.GetBlockingReasonAsync(includeCallConnectedState: true));
        Assert.Null(await blockingState.GetBlockingReasonAsync(includeCallConnectedState: false));

        host.Publish(new SoftphoneInCallUpdated { InCall = false });
        // Ending the call must raise OnBlockingStateUnblocked within 10 s, after which the service
        // no longer reports a call.
        await unblocked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(await blockingState.IsInCallAsync());
    }
}
