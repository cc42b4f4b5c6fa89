/*
 * Serves one TCP client with two loops started by the constructor: a read loop parses each
 * incoming line and routes it through Handle, and a write loop drains a channel of outgoing lines
 * onto the socket. Pushes come from every event of IMessageProvider, bound by reflection to Send,
 * which passes only the message types the client listed in RegisterClient. Close unhooks those
 * events, completes the outgoing channel and publishes ClientUnregistered; it can be reached from
 * either loop or Dispose and does its work only once.
 */
namespace LensControlService.LensServiceApi.SocketServer;

using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Interfaces.Version;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// One client connection of the socket server, speaking <see cref="JsonMessage"/> lines. RegisterClient names the
/// client and the message types it receives (no others are sent to it), and is answered with ClientRegistered and
/// published on the bus; requests are answered from the server's cache or published as the bus requests that the
/// services handle. A line it cannot read is answered with an Error. When the client goes, it publishes
/// ClientUnregistered and raises <see cref="Closed"/>.
/// </summary>
internal sealed class ClientHandler : IMessageSender, IDisposable
{
    private const string ServiceProductName = "Lens Control Service";
    private readonly TcpClient client;
    private readonly ILogger<ClientHandler> logger;
    private readonly ISubscription subscription;
    private readonly ILensControlServiceVersion version;
    private readonly IMessageProvider provider;
    /// <summary>
    /// Only WriteAsync reads the channel; being unbounded, TryWrite succeeds until Close completes
    /// it, after which later messages are dropped.
    /// </summary>
    private readonly Channel<string> outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Remembers each event hookup so that Close can remove exactly the same delegates.
    /// </summary>
    private readonly List<(EventInfo Event, Delegate Handler)> pushes = [];
    /// <summary>
    /// Empty until RegisterClient arrives, so nothing is sent to a client before it registers.
    /// </summary>
    private HashSet<string> subscriptions = [];
    /// <summary>
    /// Null means no filter and every setting update is sent; a list replaces it.
    /// </summary>
    private HashSet<string>? settingUpdateFilter;
    private string? name;
    /// <summary>
    /// Set to 1 by the first Close through Interlocked.Exchange.
    /// </summary>
    private int closed;

    public ClientHandler(TcpClient client, IConfiguration configuration, ILoggerFactory loggerFactory, IBus bus,
                         ILensControlServiceVersion version, IMessageProvider provider)
    {
        this.client = client;
        this.version = version;
        this.provider = provider;
        logger = loggerFactory.CreateLogger<ClientHandler>();
        subscription = bus.Subscribe($"{nameof(ClientHandler)} {Id}");
        // For each provider event of type Action<T>, a delegate to Send<T> is built on this
        // instance, so Action<DeviceList> becomes Send<DeviceList>; an event whose argument type
        // is not a JsonMessage makes MakeGenericMethod throw.
        var send = typeof(ClientHandler).GetMethod(nameof(Send))!;
        foreach (var providerEvent in typeof(IMessageProvider).GetEvents())
        {
            var type = providerEvent.EventHandlerType!;
            // Only DeviceSettingUpdated goes through the setting filter; DeviceSettingRead carries
            // the same type but is bound straight to Send.
            var handler = providerEvent.Name == nameof(IMessageProvider.DeviceSettingUpdated)
                ? SendSettingUpdate
                : send.MakeGenericMethod(type.GetGenericArguments()).CreateDelegate(type, this);
            providerEvent.AddEventHandler(provider, handler);
            pushes.Add((providerEvent, handler));
        }

        // Neither loop is awaited; each ends by calling Close, so the connection's end is noticed
        // from whichever side fails first.
        _ = ReadAsync();
        _ = WriteAsync();
    }

    public event Action? Closed;

    public Guid Id { get; } = Guid.NewGuid();

    public void Send<T>(T message) where T : JsonMessage
    {
        try
        {
            // The check uses the runtime type name rather than T, so a derived message needs its
            // own name in the subscriptions.
            if (subscriptions.Contains(message.GetType().Name))
            {
                outgoing.Writer.TryWrite(message.ToLine());
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to send {MessageType} to {Client}", message.GetType().Name, this);
        }
    }

    public void SendMultiple<T>(IEnumerable<T> messages) where T : JsonMessage
    {
        foreach (var message in messages)
        {
            Send(message);
        }
    }

    /// <summary>
    /// Close runs first so ClientUnregistered is published and provider events are removed before
    /// the loops are cancelled and the socket is disposed.
    /// </summary>
    public void Dispose()
    {
        Close();
        closing.Cancel();
        client.Dispose();
        subscription.Dispose();
    }

    public override string ToString() => name ?? $"Client {Id}";

    private async Task ReadAsync()
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            // A null line means the client closed its side.
            while (await reader.ReadLineAsync(closing.Token) is { } line)
            {
                try
                {
                    // A bad line or a failing handler is answered with an Error and the read goes
                    // on; the Error reaches the client only if it subscribed to "Error".
                    Handle(JsonMessage.FromLine(line));
                }
                catch (Exception e)
                {
                    logger.LogWarning("{Client} sent a message that the service cannot handle: {Reason}", this, e.Message);
                    Send(new Error { Message = e.Message, Code = Utilities.ErrorCode.Unknown });
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            Close();
        }
    }

    private async Task WriteAsync()
    {
        try
        {
            var stream = client.GetStream();
            await foreach (var line in outgoing.Reader.ReadAllAsync(closing.Token))
            {
                // Each line is encoded and written separately with its "\n", so lines reach the
                // socket whole and in queue order.
                await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), closing.Token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // A completed channel ends the loop without an exception; Close has already run then.
            Close();
        }
    }

    private void Handle(JsonMessage message)
    {
        switch (message)
        {
            case RegisterClient registration:
                name = registration.Name;
                // Set before the reply below, so ClientRegistered is sent only when the client
                // listed "ClientRegistered" among its subscriptions.
                subscriptions = [.. registration.Subscriptions];
                logger.LogInformation("{Client} registered for {Subscriptions}", name, subscriptions);
                Send(new Messages.ClientRegistered { ServiceProductName = ServiceProductName, ServiceVersion = version.Version });
                // The bus event is a different type from the reply message of the same name.
                subscription.Publish(new Events.ClientRegistered { Name = name });
                break;
            case ModifyDeviceSettingUpdateFilter filter:
                // An empty list blocks every setting update, because no name is then found in the
                // filter.
                settingUpdateFilter = [.. filter.SettingNames];
                break;
            case GetDeviceList:
                provider.GetDeviceListFromCache(this);
                break;
            // A null or empty device id asks for the metadata of all devices; any other id asks
            // for that one device.
            case GetDeviceSettingsMetadata request when string.IsNullOrEmpty(request.DeviceId):
                provider.GetDevicesSettingsMetadataFromCache(this);
                break;
            case GetDeviceSettingsMetadata request:
                provider.GetDeviceSettingsMetadataFromCache(this, request.DeviceId);
                break;
            case GetSoftphonesList:
                provider.GetSoftphonesListFromCache(this);
                break;
            case GetSoftphoneStatuses:
                provider.GetSoftphoneStatusesFromCache(this);
                break;
            case GetDeviceLibraryVersion:
                provider.GetDeviceLibraryVersionFromCache(this);
                break;
            case GetSystemInformation:
                provider.GetSystemInformationFromCache(this);
                break;
            case GetNetworkInformation:
                provider.GetNetworkInformationFromCache(this);
                break;
            case GetMtrOnboardingStatus:
                provider.GetMtrOnboardingStatusFromCache(this);
                break;
            case GetMtrSettings:
                provider.GetMtrSettingsFromCache(this);
                break;
            case GetDfuExecutionStatuses:
                provider.GetDfuExecutionStatusesFromCache(this);
                break;
            case GetAvailableNewerDFU:
                provider.GetAvailableNewerDFUFromCache(this);
                break;
            case GetSilentUpdateMode:
                provider.GetSilentUpdateModeFromCache(this);
                break;
            case GetDfuAutomaticUpdateSettings:
                provider.GetDfuAutomaticUpdateFromCache(this);
                break;
            // Softphone control and targeting are routed by the provider rather than answered to
            // this client.
            case SoftphoneControl control:
                provider.RouteSoftphoneControlMessage(control);
                break;
            case TargetSoftphone target:
                provider.RouteTargetSoftphoneMessage(target);
                break;
            case RegisterSoftphones registration:
                // Every softphone in the registration is marked enabled and the published list
                // replaces the previous one.
                subscription.Publish(new RegisteredSoftphonesChanged
                {
                    Softphones = [.. registration.Softphones.Select(s => new RegisteredSoftphonesChanged.RegisteredSoftphone
                    {
                        Id = s.Id, DisplayName = s.DisplayName, Enabled = true,
                    })],
                });
                break;
            case SoftphoneStatus status:
                subscription.Publish(new SoftphoneStatusChangeApplied
                {
                    Softphone = new SoftphoneData { Id = status.Id, Enabled = status.Enabled, Connected = status.Connected },
                });
                break;
            case InCall inCall:
                subscription.Publish(new SoftphoneInCallUpdated { InCall = inCall.IsInCall });
                break;
            case GetDeviceSetting request:
                subscription.Publish(new DeviceSettingValueRequested { DeviceId = request.DeviceId, SettingName = request.Name });
                break;
            case GetDeviceSettings request:
                subscription.Publish(new DeviceSettingsRequested { DeviceId = request.DeviceId });
                break;
            case UpdateDeviceSetting request:
                subscription.Publish(new DeviceSettingUpdateRequested
                {
                    DeviceId = request.DeviceId, SettingName = request.Name, SettingValue = request.Value,
                    SettingValueCompound = request.ValueCompound, AutoMode = request.AutoMode,
                });
                break;
            case UpdateDeviceName request:
                subscription.Publish(new DeviceNameUpdateRequested { DeviceId = request.DeviceId, NewName = request.Name });
                break;
            case RebootDevice request:
                subscription.Publish(new DeviceRebootRequested { DeviceId = request.DeviceId });
                break;
            case ResetDevice request:
                subscription.Publish(new DeviceResetRequested { DeviceId = request.DeviceId });
                break;
            case CleanupDeviceList:
                subscription.Publish(new DeviceListCleanupRequested());
                break;
            case SelectPrimaryDevice request:
                subscription.Publish(new SetPrimaryDeviceRequested { DeviceId = request.DeviceId });
                break;
            case RequestPrimaryDevice:
                subscription.Publish(new GetPrimaryDeviceRequested());
                break;
            case GetAvailableDeviceFirmware request:
                subscription.Publish(new GetAvailableDeviceFirmwareRequested { Request = request });
                break;
            case ScheduleDfu request:
                // Each request gets a fresh id and is marked as due for execution now.
                subscription.Publish(new ScheduleDfuRequested
                {
                    Id = Guid.NewGuid(), DeviceId = request.DeviceId, DfuType = request.DfuType, IsTimeToExecuteDfu = true,
                    FirmwareVersion = request.FirmwareVersion, FirmwareId = request.FirmwareId, FirmwareUrl = request.FirmwareUrl,
                    FirmwareFile = request.FirmwareFile, LanguageId = request.LanguageId,
                });
                break;
            case CancelDfu request:
                subscription.Publish(new DfuCancellationRequested { DfuRequestId = request.DfuRequestId });
                break;
            case PostponeDfu request:
                subscription.Publish(new PostponeDFURequested { DeviceId = request.DeviceId });
                break;
            case GetJWTForTenantToken request:
                subscription.Publish(new GetJWTForTenantTokenRequested { TenantToken = request.TenantToken });
                break;
            case CollectMIRIVOLogs request:
                subscription.Publish(new RequestMIRIVOLogs { RequestId = request.RequestId });
                break;
            // Messages of types not listed here are only logged.
            default:
                logger.LogDebug("{Client} sent {MessageType}, which the service does not act on", this, message.GetType().Name);
                break;
        }
    }

    /// <summary>
    /// A device's setting change goes to a client that filters them only when it is one of the filter's settings.
    /// </summary>
    private void SendSettingUpdate(DeviceSetting update)
    {
        // With no filter, null != false holds and the update is sent; with filter {"Volume"},
        // "Volume" gives true != false and is sent, while "Gain" gives false != false and is
        // skipped; a null Setting is looked up as "".
        if (settingUpdateFilter?.Contains(update.Setting?.Name ?? "") != false)
        {
            Send(update);
        }
    }

    private void Close()
    {
        // Close is reached from the read loop, the write loop and Dispose; only the first caller
        // gets past this check.
        if (Interlocked.Exchange(ref closed, 1) == 1)
        {
            return;
        }

        foreach (var (providerEvent, handler) in pushes)
        {
            providerEvent.RemoveEventHandler(provider, handler);
        }

        // Completing the channel ends WriteAsync's ReadAllAsync.
        outgoing.Writer.TryComplete();
        // A client that never registered has no name on the bus and is not announced as
        // unregistered.
        if (name is not null)
        {
            subscription.Publish(new ClientUnregistered { Name = name });
        }

        logger.LogInformation("{Client} disconnected", this);
        // Raised once per handler, after the unregistration has been published.
        Closed?.Invoke();
    }
}
