using System.Text.Json;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces;

namespace LensControlService.Tests.InCallState;

/// <summary>
/// The in-call state as the service's start joins it: the headset of the PolyBus stand-in reports its call status
/// ("Call Status Check InCall"), the blocking state follows it and the in-call state is published.
/// </summary>
public class InCallStateTests
{
    [Fact]
    public async Task AHeadsetsCallIsPublishedAndBlocksDeviceOperationsUntilItEnds()
    {
        await using var host = new StartedHost();
        // The event types passed here are those the test waits for.
        await host.StartAsync(typeof(DeviceAttached), typeof(InCallUpdated));
        var headset = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Blackwire 8225");
        var blockingState = host.Get<IDeviceBlockingState>();
        var unblocked = new TaskCompletionSource();
        // Hooked before the call starts so the unblock cannot be missed.
        blockingState.OnBlockingStateUnblocked += () => unblocked.TrySetResult();

        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headset.Properties.DeviceId, SettingName = "Call Status Check InCall", SettingValue = "true" });
        await host.WaitFor<InCallUpdated>(e => e.IsInCall);
        Assert.True(await blockingState.IsBlockedAsync());

        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headset.Properties.DeviceId, SettingName = "Call Status Check InCall", SettingValue = "false" });
        await host.WaitFor<InCallUpdated>(e => !e.IsInCall);
        // The unblocked event is awaited before the state is read, so the read does not run ahead
        // of the change.
        await unblocked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(await blockingState.IsBlockedAsync());
    }

    [Fact]
    public async Task ABluetoothHeadsetsCallStatusPutsTheServiceInCall()
    {
        await using var host = new StartedHost();
        await host.StartAsync(typeof(DeviceAttached), typeof(InCallUpdated), typeof(DeviceSettingUpdated));
        await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Blackwire 8225");
        // The Bluetooth headset is attached only after the wired headset is up.
        host.Bus.Attach("bt:047F:AC3B:0025B5A1C3E7");
        var headset = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Voyager Free 60");

        // As a client sends it: a struct array whose entries each give a State.
        var active = JsonDocument.Parse("""[[{"Name":"State","Value":"Active"}]]""").RootElement;
        host.Publish(new DeviceSettingUpdateRequested { DeviceId = headset.Properties.DeviceId, SettingName = "Headset Call Status", SettingValue = active });
        await host.WaitFor<InCallUpdated>(e => e.IsInCall);
        // Status true means the device accepted the setting.
        Assert.True((await host.WaitFor<DeviceSettingUpdated>(e => e.SettingName == "Headset Call Status")).Status);
    }
}
