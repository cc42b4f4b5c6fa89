/*
 * Drives a DeviceSettingsPolicyProcessor over a real ConcurrentBus and checks how one policy
 * document becomes bus events, seen through a probe subscription that queues every
 * DeviceSettingUpdateRequested and ClearLockedSettings. The processor learns the headset's id
 * mapping before the policy arrives, so only that device is addressed. The policy's second id is
 * mapped later, and ReapplyStoredPolicy for the headset must then produce the same four events
 * again, for the headset alone.
 */
using System.Collections.Concurrent;
using LensControlService.DeviceSettingsPoliciesService;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Tests.LensMessaging;

public class DeviceSettingsPolicyTests
{
    [Fact]
    public async Task APolicySetsItsSettingsInTheDevicesTermsLockingThoseItLocksForTheDevicesItNames()
    {
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        var published = new ConcurrentQueue<IEvent>();
        using var stop = new CancellationTokenSource();
        using var probe = bus.Subscribe("probe")
            .RegisterBlocking<DeviceSettingUpdateRequested>(published.Enqueue)
            .RegisterBlocking<ClearLockedSettings>(published.Enqueue);
        // The probe's loop runs unawaited until stop is cancelled; without it the handlers never
        // run and published stays empty.
        _ = probe.WaitForEventsAsync(stop.Token);
        using var policies = bus.Subscribe("policies");
        var processor = new DeviceSettingsPolicyProcessor(NullLogger<DeviceSettingsPolicyProcessor>.Instance, policies, new SecureFileSystem());
        // Maps the policy's device id to the id used on the bus; "UNKNOWN1" has no mapping yet, so
        // the first pass cannot address it.
        processor.AddOrUpdateDevice("BW8225A0117", "PLT_BW8225A0117");

        processor.Process("""
            {"deviceIds": ["BW8225A0117", "UNKNOWN1"],
             "input": {"com": {"poly": {
                "generalSettingsPolicyUpdate": {"onlineIndicator": "off", "voicePromptLanguage": ""},
                "audioPolicyUpdates": {"ringtone": "sound2"},
                "videoPolicyUpdates": {"brightness": "100", "brightnessAuto": "true"}}}},
             "lockedCapabilities": {"com": {"poly": {"generalSettingsPolicyUpdate": {"onlineIndicator": "true"}}}}}
            """);
        // Polls every 20 ms until four events have arrived or ten seconds pass: one
        // ClearLockedSettings plus three update requests. It then waits 200 ms more, so that a
        // fifth, unexpected event would also be queued and fail the count.
        async Task WaitForTheHeadsetsFourEvents()
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(10); published.Count < 4 && DateTime.UtcNow < deadline;)
            {
                await Task.Delay(20);
            }

            await Task.Delay(200);
        }

        await WaitForTheHeadsetsFourEvents();
        // The clear has to come before any update request, because the first queued event is
        // checked.
        Assert.Equal("PLT_BW8225A0117", Assert.IsType<ClearLockedSettings>(published.First()).DeviceId);
        // ToDictionary throws on a duplicate setting name, so each setting must be requested
        // exactly once.
        var requests = published.OfType<DeviceSettingUpdateRequested>().ToDictionary(request => request.SettingName);
        // The empty voicePromptLanguage produces no request, and brightnessAuto is folded into the
        // Brightness request's AutoMode instead of becoming a request of its own.
        Assert.Equal(["Brightness", "Online Indicator", "Ringtone"], requests.Keys.Order());
        Assert.All(requests.Values, request => Assert.Equal(("PLT_BW8225A0117", UpdateRequestSource.Policy), (request.DeviceId, request.Source)));
        // The policy's "off" arrives in the device's terms as "false", and the lock from
        // lockedCapabilities is carried on this request only.
        Assert.Equal(("false", true), (requests["Online Indicator"].SettingValue, requests["Online Indicator"].LockSetting));
        Assert.Equal(("Sound 2", false), (requests["Ringtone"].SettingValue, requests["Ringtone"].LockSetting));
        Assert.Equal(("100", true), (requests["Brightness"].SettingValue, requests["Brightness"].AutoMode));

        // The other device that the policy names comes later: when the headset reconnects, only it gets the policy again.
        processor.AddOrUpdateDevice("UNKNOWN1", "PLT_S20B01877");
        published.Clear();
        processor.ReapplyStoredPolicy("BW8225A0117");
        await WaitForTheHeadsetsFourEvents();
        stop.Cancel();
        // Exactly four events shows that the newly mapped second device received nothing from the
        // reapply.
        Assert.Equal(4, published.Count);
        Assert.All(published, e => Assert.Equal("PLT_BW8225A0117", e is ClearLockedSettings clear ? clear.DeviceId : ((DeviceSettingUpdateRequested)e).DeviceId));
    }
}
