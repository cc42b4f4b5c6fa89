/*
 * End-to-end tests that run the whole service host against a local LensCloudProcess serving
 * provisioning, OAuth token, IoT hub and blob endpoints. RegisteredService starts the cloud
 * process and the host, points the host's Lens settings at the process, and waits for
 * LensCloudRegistrationComplete before a test runs. Tests then push cloud-to-device messages with
 * QueueAsync and poll the hub's record of the application's sent messages with
 * WaitForMessageAsync. The three tests cover device and setting reports with a policy that sets
 * and locks a setting, a diagnostics upload, and a registration that succeeds only once the cloud
 * starts after the service.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.Tests.CloudConnectivity;
using LensControlService.Utilities;

namespace LensControlService.Tests.LensMessaging;

/// <summary>
/// The service with the Lens cloud stand-in: registration with a tenant token, the IoT hub, device reports and the
/// cloud's messages, as the start joins them.
/// </summary>
public class LensMessagingTests
{
    /// <summary>
    /// The headset's device id on the host; hub messages carry the lower-cased "bw8225a0117" form
    /// instead.
    /// </summary>
    private const string Headset = "PLT_BW8225A0117";

    [Fact]
    public async Task TheServiceRegistersGetsTheTenantsTokenForALaterClientReportsItsDevicesAndTheirSettingsAndAPolicySetsTelemetryAndSetsAndLocksASetting()
    {
        await using var cloud = await RegisteredService.StartAsync();

        // Waits for a first tenant JWT response on the bus before the socket client below asks for
        // one of its own.
        await cloud.Service.WaitFor<GetJWTForTenantTokenResponse>();
        Assembly.Load("Messages");
        using var client = new TcpClient();
        // The socket server's port is read from the key-value database's "SocketPortNumber" entry.
        await client.ConnectAsync(IPAddress.Loopback, int.Parse(cloud.Service.Get<IKeyValueDatabase>().Read("SocketPortNumber")));
        using var reader = new StreamReader(client.GetStream());
        // Two newline-terminated JSON lines: a registration subscribing to TenantTokenJWT, then
        // the JWT request. The empty last line ends the raw string with a newline, so the second
        // line is complete.
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("""
            {"Type":"RegisterClient","Message":{"Name":"later","Subscriptions":["TenantTokenJWT"]}}
            {"Type":"GetJWTForTenantToken","Message":{"TenantToken":"example-tenant-token"}}

            """));
        // The first line read must be the JWT answer; the client did not subscribe to
        // ClientRegistered, so no registration reply comes ahead of it.
        var jwt = JsonNode.Parse((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)))!)!["Message"]!;
        var state = await cloud.WaitForMessageAsync(message => EventType(message) == "DeviceInfo.deviceInfoState");
        // Waits for the headset's entity update that carries a general settings block, skipping
        // earlier updates for the same entity that lack one.
        var settings = await cloud.WaitForMessageAsync(message => EventType(message) == "Zoo.entityUpdate"
            && message["payload"]!["value"]!["eventData"]!["entity_id"]!.GetValue<string>() == "bw8225a0117"
            && message["payload"]!["value"]!["eventData"]!["data"]!["com"]!["valnenex"]!["general"] is not null);
        // A body that is not JSON is queued first, so handling the policy after it also shows that
        // the service keeps receiving after an unreadable message.
        await cloud.QueueAsync("not json");
        await cloud.QueueAsync(new JsonObject
        {
            ["name"] = "devicePolicy",
            ["frameId"] = "frame-1",
            ["payload"] = JsonNode.Parse("""
                {"deviceIds": ["BW8225A0117"],
                 "input": {"com": {"poly": {"generalSettingsPolicyUpdate": {"onlineIndicator": "off"},
                    "management": {"reports_enabled": {"_data": {"value": false}}, "reports_server": {"_data": {"value": "http://127.0.0.1:9/reports"}}}}}},
                 "lockedCapabilities": {"com": {"poly": {"generalSettingsPolicyUpdate": {"onlineIndicator": "true"}}}}}
                """),
        });
        // Waits until the policy's write of Online Indicator has succeeded on the headset before
        // trying to change the setting.
        await cloud.Service.WaitFor<DeviceSettingUpdated>(updated => updated is { DeviceId: Headset, SettingName: "Online Indicator", Status: true });
        // A non-policy request for the now-locked setting; it must be refused.
        cloud.Service.Publish(new DeviceSettingUpdateRequested { DeviceId = Headset, SettingName = "Online Indicator", SettingValue = true });

        // A JWT has three dot-separated parts, and the error message is empty on success.
        Assert.Equal(("example-tenant-token", 3, ""), (jwt["TenantToken"]!.GetValue<string>(), jwt["JWT"]!.GetValue<string>().Split('.').Length, jwt["ErrorMessage"]!.GetValue<string>()));
        var entities = state["payload"]!["value"]!["eventData"]!["entities"]!.AsArray().Select(entity => entity!["device_id"]!.GetValue<string>().ToLowerInvariant());
        // The device-info state lists the application itself, under its DeviceId key in the
        // database, plus both attached devices.
        Assert.Equal(new[] { cloud.ApplicationId.ToLowerInvariant(), "bw8225a0117", "p15c00342" }.Order(), entities.Order());
        // The device's "true" is the cloud's "on", through the translation file DataModel/DeviceSetting.json.
        Assert.Equal("on", settings["payload"]!["value"]!["eventData"]!["data"]!["com"]!["valnenex"]!["general"]!["online_indicator"]!["_data"]!["value"]!.GetValue<string>());
        // Once the policy is handled, the service answers it with a devicePolicyResponse.
        await cloud.WaitForMessageAsync(message => message["name"]?.GetValue<string>() == "devicePolicyResponse");
        var telemetry = cloud.Service.Get<ITelemetryConfigurationService>();
        // The policy's management block reaches the telemetry configuration rather than any device
        // setting.
        Assert.Equal((false, "http://127.0.0.1:9/reports"), (telemetry.GetCurrentTelemetryEnabled(), telemetry.GetCurrentTelemetryServer()));
        // Status false with "locked by policy" is the refusal of the request published above.
        var refused = await cloud.Service.WaitFor<DeviceSettingUpdated>(updated => updated is { SettingName: "Online Indicator", Status: false });
        Assert.Contains("locked by policy", refused.ErrorDesc);
        cloud.Service.Publish(new DeviceSettingValueRequested { DeviceId = Headset, SettingName = "Online Indicator" });
        var read = await cloud.Service.WaitFor<DeviceSettingValueRead>(read => read.Setting.Name == "Online Indicator");
        // The read reports the policy's value and flags the setting as policy-locked.
        Assert.False(read.Setting.ValueBool);
        Assert.Contains(SettingStatus.PolicyLocked, read.Setting.Meta.Statuses);
    }

    [Fact]
    public async Task ALogRequestFromTheCloudEndsInAnUploadedArchive()
    {
        await using var cloud = await RegisteredService.StartAsync();

        await cloud.QueueAsync(new JsonObject { ["name"] = "uploadDiagnostics", ["payload"] = new JsonObject { ["frameId"] = "frame-2" } });
        var response = await cloud.WaitForMessageAsync(message => message["name"]?.GetValue<string>() == "uploadDiagnosticsResponse");

        Assert.Equal("frame-2", response["frameId"]!.GetValue<string>());
        Assert.True(response["payload"]!["statusCode"]!.GetValue<int>() == 200, response.ToJsonString());
        // The cloud process lists the blobs it received, as name to size.
        var blobs = await cloud.Http.GetFromJsonAsync<Dictionary<string, int>>($"{cloud.Process.Address}/iothub/blobs");
        var archive = Assert.Single(blobs!);
        // Exactly one archive is expected, stored under logs/ and the application's id, and it
        // must not be empty.
        Assert.Matches($"^logs/{cloud.ApplicationId}/pcroom-.*-diag.zip$", archive.Key);
        Assert.True(archive.Value > 0);
    }

    [Fact]
    public async Task AServiceThatCannotRegisterWhileTheCloudIsDownRegistersOnceTheCloudIsUp()
    {
        // The service starts before the cloud process; for three seconds its registration attempts
        // fail, and none may complete.
        await using var cloud = await RegisteredService.StartAsync(whileTheCloudIsDown: async service =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            Assert.Empty(service.Events<LensCloudRegistrationComplete>());
        });

        // Exactly one completion after the cloud comes up, so registration did not complete more
        // than once.
        Assert.Single(cloud.Service.Events<LensCloudRegistrationComplete>());
    }

    /// <summary>
    /// Null-conditional access returns null, rather than throwing, for messages that lack this
    /// path.
    /// </summary>
    private static string? EventType(JsonNode message) => message["payload"]?["value"]?["eventType"]?.GetValue<string>();

    /// <summary>The cloud stand-in and the service registered with it by the system database's tenant token.</summary>
    private sealed class RegisteredService : IAsyncDisposable
    {
        private RegisteredService(LensCloudProcess process, StartedHost service)
        {
            Process = process;
            Service = service;
        }

        public LensCloudProcess Process { get; }

        public StartedHost Service { get; }

        public HttpClient Http { get; } = new();

        /// <summary>
        /// Read from the host's key-value database on every access; it is the device id used in the
        /// hub's message URLs.
        /// </summary>
        public string ApplicationId => Service.Get<IKeyValueDatabase>().Read(Keys.DeviceId);

        /// <param name="whileTheCloudIsDown">A step of the test with the service started before the cloud, which starts after it.</param>
        public static async Task<RegisteredService> StartAsync(Func<StartedHost, Task>? whileTheCloudIsDown = null)
        {
            var process = new LensCloudProcess();
            // Normally the cloud process runs before the host starts; with a whileTheCloudIsDown
            // step, it starts only after that step.
            if (whileTheCloudIsDown is null)
            {
                await process.StartAsync();
            }

            // A registration that the cloud does not answer fails within a moment.
            var service = new StartedHost([.. process.ServiceSettings, $"--Lens:Production:ProvisioningEndPoint={new Uri(process.Address).Authority}", $"--Lens:Production:AuthEndPoint={process.Address}/oauth/token",
                "--SystemDatabase:RoomTenantToken=example-tenant-token", "--SystemDatabase:ProductVersion=1.0.0",
                "--Lens:GraphQlRetryIntervalInSeconds=0.1", "--Lens:GraphQlRetryJitterMaxMilliseconds=0", "--Lens:GraphQlLoginRetryWindowInHours=0.0001"]);
            // Recording begins before the host starts, so events raised during the start are kept.
            await service.StartAsync(typeof(LensCloudRegistrationComplete), typeof(GetJWTForTenantTokenResponse), typeof(DeviceSettingUpdated), typeof(DeviceSettingValueRead));
            if (whileTheCloudIsDown is not null)
            {
                await whileTheCloudIsDown(service);
                await process.StartAsync();
            }

            // Bounded by StartedHost's 20-second wait.
            await service.WaitFor<LensCloudRegistrationComplete>();
            return new RegisteredService(process, service);
        }

        public Task QueueAsync(JsonObject message) => QueueAsync(message.ToJsonString());

        public async Task QueueAsync(string message)
        {
            // The body is posted as is, so a string that is not JSON can be queued as a
            // cloud-to-device message too.
            var content = new StringContent(message, Encoding.UTF8, "application/json");
            (await Http.PostAsync($"{Process.Address}/iothub/devices/{ApplicationId}/messages", content)).EnsureSuccessStatusCode();
        }

        /// <summary>The first message that the application sent to its hub and that matches.</summary>
        public async Task<JsonNode> WaitForMessageAsync(Func<JsonNode, bool> match)
        {
            // Polls every 100 ms for up to 20 s and fetches the full list each time, so a message
            // sent before the call is also found.
            for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(100))
            {
                var sent = await Http.GetFromJsonAsync<JsonArray>($"{Process.Address}/iothub/devices/{ApplicationId}/messages");
                // Entries that are not JSON objects are skipped.
                if (sent!.OfType<JsonObject>().FirstOrDefault(match) is { } found)
                {
                    return found;
                }
            }

            throw new TimeoutException("The hub received no such message");
        }

        public async ValueTask DisposeAsync()
        {
            // The host is stopped before the cloud process is disposed, and the HttpClient is
            // disposed last.
            await Service.DisposeAsync();
            Process.Dispose();
            Http.Dispose();
        }
    }
}
