/*
 * Feeds four raw hub messages through LensMessageRouter, with handlers registered by name, and
 * checks that only the well-formed devicePolicy message reaches a handler. A name with no handler,
 * a payload that cannot become the handler's type, and a message without a name must all be
 * dropped without Route throwing.
 */
using System.Text;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.LensMessaging;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Tests.LensMessaging;

public class LensMessageRouterTests
{
    [Fact]
    public async Task AMessageGoesToTheHandlerOfItsNameAndAnUnknownOrUnreadableOneIsDropped()
    {
        var router = new LensMessageRouter(NullLogger<LensMessageRouter>.Instance);
        var policies = new List<string?>();
        var names = new List<string>();
        router.RegisterHandler<LensDeviceC10PolicyMessage>("devicePolicy", (message, _) =>
        {
            policies.Add(message.FrameId);
            return Task.CompletedTask;
        });
        router.RegisterHandler<UpdateDeviceNameMessage>("updateDeviceName", (message, _) =>
        {
            names.Add(message.Payload.DeviceName);
            return Task.CompletedTask;
        });

        foreach (string json in new[]
        {
            """{"name": "devicePolicy", "frameId": "frame-1", "payload": {"deviceIds": []}}""",
            """{"name": "reboot", "frameId": "frame-2"}""",
            """{"name": "updateDeviceName", "payload": "not an object"}""",
            """{"frameId": "frame-3"}""",
        })
        {
            await router.Route(new Message(Encoding.UTF8.GetBytes(json)), CancellationToken.None);
        }

        // Only frame-1 reached the policy handler, and the string payload never reached the name
        // handler.
        Assert.Equal(["frame-1"], policies);
        Assert.Empty(names);
    }
}
