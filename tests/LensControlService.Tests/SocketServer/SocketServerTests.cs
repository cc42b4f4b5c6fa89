/*
 * Runs the full service host over the simulated PolyBus and talks to its socket server through
 * JsonSocketClient, and in one test through a raw TcpClient writing JSON lines. StartAsync waits
 * until the Blackwire 8225 headset is attached and two devices are enumerated. Connect registers
 * the message types the tests read and sends a RegisterClient subscribing to them whenever the
 * client connects. Answers are queued and polled by WaitFor, so the tests look for a matching
 * message rather than a fixed order.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LensControlService.Devices;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging.Abstractions;
using ClientRegistered = LensControlService.LensServiceApi.Messages.ClientRegistered;
using ClientRegisteredEvent = LensControlService.Events.ClientRegistered;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using NewPrimaryDeviceSet = LensControlService.LensServiceApi.Messages.NewPrimaryDeviceSet;

namespace LensControlService.Tests.SocketServer;

/// <summary>
/// The socket API as the service's start joins it, over the PolyBus stand-in, with clients on 127.0.0.1 that find the
/// port in the key-value database.
/// </summary>
public class SocketServerTests
{
    private static async Task<(StartedHost Host, string HeadsetId)> StartAsync()
    {
        Assembly.Load("Messages");
        var host = new StartedHost();
        // Recording starts before the host does, so attach and enumeration events from the start
        // are kept.
        await host.StartAsync(typeof(DeviceAttached), typeof(DevicesEnumerated), typeof(ClientRegisteredEvent), typeof(ClientUnregistered));
        var headset = await host.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Blackwire 8225");
        // The headset plus one other device, which the primary-device test uses as the camera.
        await host.WaitFor<DevicesEnumerated>(e => e.DevicesProperties.Count == 2);
        // Returns the headset's service device id, which is the id used in socket requests.
        return (host, headset.Properties.DeviceId);
    }

    private static JsonSocketClient Connect(StartedHost host, ConcurrentQueue<JsonMessage> received)
    {
        var client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, host.Get<IKeyValueDatabase>());
        // Every handler enqueues into one shared queue, and only these five message types are
        // kept.
        client.RegisterMessageHandler<ClientRegistered>(received.Enqueue);
        client.RegisterMessageHandler<DeviceList>(received.Enqueue);
        client.RegisterMessageHandler<DeviceSetting>(received.Enqueue);
        client.RegisterMessageHandler<DeviceSettingUpdated>(received.Enqueue);
        client.RegisterMessageHandler<NewPrimaryDeviceSet>(received.Enqueue);
        // Registration is sent from the Connected event, so it goes out each time that event is
        // raised.
        client.Connected += () =>
        {
            var registration = new RegisterClient { Name = "test client" };
            registration.SubscribeTo<ClientRegistered>();
            registration.SubscribeTo<DeviceList>();
            registration.SubscribeTo<DeviceSetting>();
            registration.SubscribeTo<DeviceSettingUpdated>();
            registration.SubscribeTo<NewPrimaryDeviceSet>();
            client.Send(registration);
        };
        client.Start();
        return client;
    }

    /// <summary>
    /// Polls every 20 ms for 20 s over everything received so far; it is internal so other tests in
    /// the assembly can use it.
    /// </summary>
    internal static async Task<T> WaitFor<T>(ConcurrentQueue<JsonMessage> received, Func<T, bool> match)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(20))
        {
            if (received.OfType<T>().FirstOrDefault(match) is { } found)
            {
                return found;
            }
        }

        throw new TimeoutException($"No {typeof(T).Name} arrived");
    }

    [Fact]
    public async Task AClientRegistersGetsTheDevicesReadsAndUpdatesASettingAndUnregisters()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;
        var received = new ConcurrentQueue<JsonMessage>();
        var client = Connect(host, received);

        await WaitFor<ClientRegistered>(received, r => r.ServiceProductName == "Lens Control Service");
        await host.WaitFor<ClientRegisteredEvent>(e => e.Name == "test client");
        client.Send(new GetDeviceList());
        await WaitFor<DeviceList>(received, l => l.Devices.Any(d => d.DeviceId == headsetId && d.Attached));
        client.Send(new GetDeviceSetting { DeviceId = headsetId, Name = "Sidetone Level" });
        // Sidetone Level reads 4 on the simulated headset.
        await WaitFor<DeviceSetting>(received, s => s.Setting is { Name: "Sidetone Level", ValueInt: 4 });
        client.Send(new UpdateDeviceSetting { DeviceId = headsetId, Name = "Ringtone", Value = "Sound 3" });
        // The update is acknowledged with DeviceSettingUpdated; the new value then arrives as a
        // separate DeviceSetting without any further read request.
        Assert.True((await WaitFor<DeviceSettingUpdated>(received, u => u.SettingName == "Ringtone")).Status);
        await WaitFor<DeviceSetting>(received, s => s.Setting is { Name: "Ringtone", ValueEnum: "Sound 3" });

        // Stopping the client must make the host raise ClientUnregistered for the client's
        // registered name.
        client.Stop();
        await host.WaitFor<ClientUnregistered>(e => e.Name == "test client");
    }

    [Fact]
    public async Task AClientGetsOnlyItsSubscriptionsAndABadLineIsAnsweredWithAnErrorWithoutClosingAnyone()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;
        var received = new ConcurrentQueue<JsonMessage>();
        var client = Connect(host, received);
        using var raw = new TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, int.Parse(host.Get<IKeyValueDatabase>().Read("SocketPortNumber")));
        using var reader = new StreamReader(raw.GetStream());
        // AutoFlush sends each line at once, and each line ends with a single line feed.
        using var writer = new StreamWriter(raw.GetStream()) { AutoFlush = true, NewLine = "\n" };
        // Subscribes only to ClientRegistered and Error, so this connection should receive no
        // other message type.
        await writer.WriteLineAsync("""{"Type":"RegisterClient","Message":{"Name":"raw","Subscriptions":["ClientRegistered","Error"]}}""");
        // The first line on the raw socket is the registration answer.
        Assert.StartsWith("""{"Type":"ClientRegistered",""", await reader.ReadLineAsync());
        await WaitFor<ClientRegistered>(received, _ => true);

        client.Send(new GetDeviceSetting { DeviceId = headsetId, Name = "Sidetone Level" });
        await WaitFor<DeviceSetting>(received, s => s.Setting?.Name == "Sidetone Level");
        // Two bad lines: one that is not JSON, and one with an unknown type.
        await writer.WriteLineAsync("not json");
        await writer.WriteLineAsync("""{"Type":"NoSuchMessage","Message":{}}""");

        var answers = new List<string>();
        // Reads lines, waiting up to 20 s for each, until the answer naming NoSuchMessage arrives.
        // Every line before it must also be an Error, which shows the raw client got none of the
        // other client's DeviceSetting answers.
        while (answers.LastOrDefault()?.Contains("NoSuchMessage") != true)
        {
            answers.Add((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)))!);
        }

        Assert.All(answers, a => Assert.StartsWith("""{"Type":"Error",""", a));
        Assert.Contains(answers, a => a.Contains("invalid JSON"));
        // The other client still gets answers after the raw connection's bad lines.
        client.Send(new GetDeviceSetting { DeviceId = headsetId, Name = "Ringtone" });
        await WaitFor<DeviceSetting>(received, s => s.Setting?.Name == "Ringtone");
        client.Stop();
    }

    [Fact]
    public async Task SelectingAPrimaryDeviceOrRenamingOneIsAnsweredWithTheNewStateOfTheDevice()
    {
        var (host, headsetId) = await StartAsync();
        await using var _ = host;
        var received = new ConcurrentQueue<JsonMessage>();
        var client = Connect(host, received);
        await WaitFor<ClientRegistered>(received, _ => true);
        // The attached device that is not the headset.
        var camera = host.Get<IDevicesRepository>().GetAttachedDevices().Single(d => d.DeviceId != headsetId);
        var headset = host.Get<IDevicesRepository>().GetAttachedDevice(headsetId);

        client.Send(new SelectPrimaryDevice { DeviceId = camera.DeviceId });
        // The answer carries the device's primary connection bus id, not its service device id.
        await WaitFor<NewPrimaryDeviceSet>(received, p => p.DeviceId == camera.PrimaryConnectionBusDeviceId);
        client.Send(new SelectPrimaryDevice { DeviceId = headsetId });
        await WaitFor<NewPrimaryDeviceSet>(received, p => p.DeviceId == headset.PrimaryConnectionBusDeviceId);

        // A rename is acknowledged as an update of the "Custom Name" setting, and the new name
        // then appears as the device's ProductName in the list.
        client.Send(new UpdateDeviceName { DeviceId = headsetId, Name = "Desk headset" });
        Assert.True((await WaitFor<DeviceSettingUpdated>(received, u => u.SettingName == "Custom Name")).Status);
        client.Send(new GetDeviceList());
        await WaitFor<DeviceList>(received, l => l.Devices.Any(d => d.DeviceId == headsetId && d.ProductName == "Desk headset"));
        client.Stop();
    }
}
