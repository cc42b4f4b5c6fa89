// Stand-in for Microsoft.Azure.Devices.Client.DeviceClient: a device's link to its IoT hub over HTTP (the real SDK
// speaks MQTT or AMQP). Events are posted, cloud-to-device messages are fetched (the hub holds the request open a
// while when it has none) and completed by their lock token, reported twin properties are patched, and file uploads
// get a blob address and end with a notification. The connection status handler hears of each change.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client;

public sealed class DeviceClient : IDisposable, IAsyncDisposable
{
    private static readonly TimeSpan TokenValidity = TimeSpan.FromHours(1);

    private readonly HubHttpClient hub;
    private readonly string devicePath;
    private ConnectionStatusChangesHandler? connectionStatusChangesHandler;
    private ConnectionStatus status = ConnectionStatus.Disconnected;

    private DeviceClient(string hostname, IAuthenticationMethod authenticationMethod)
    {
        this.hub = new HubHttpClient(hostname, resource => authenticationMethod.CreateSharedAccessSignature(resource, TokenValidity));
        this.devicePath = $"devices/{Uri.EscapeDataString(authenticationMethod.DeviceId)}";
    }

    public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod)
        => new(hostname, authenticationMethod);

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler)
    {
        this.connectionStatusChangesHandler = handler;
    }

    public async Task SendEventAsync(Message message, CancellationToken cancellationToken)
    {
        var content = new ByteArrayContent(message.GetBytes());
        content.Headers.ContentType = new MediaTypeHeaderValue(message.ContentType ?? "application/octet-stream")
        {
            CharSet = message.ContentEncoding,
        };
        using var _ = await this.CallAsync(HttpMethod.Post, $"{this.devicePath}/messages/events", content, cancellationToken);
    }

    /// <summary>The next cloud-to-device message, or null when the hub has none for now.</summary>
    public async Task<Message?> ReceiveAsync(CancellationToken cancellationToken)
    {
        using var response = await this.CallAsync(HttpMethod.Get, $"{this.devicePath}/messages/devicebound", null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        return new Message(await response.Content.ReadAsByteArrayAsync(cancellationToken))
        {
            ContentType = response.Content.Headers.ContentType?.MediaType,
            LockToken = response.Headers.ETag?.Tag.Trim('"') ?? "",
        };
    }

    public async Task CompleteAsync(Message message, CancellationToken cancellationToken)
    {
        using var _ = await this.CallAsync(HttpMethod.Delete, $"{this.devicePath}/messages/devicebound/{Uri.EscapeDataString(message.LockToken)}", null, cancellationToken);
    }

    public async Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
    {
        var content = new StringContent(reportedProperties.ToJson(), Encoding.UTF8, "application/json");
        using var _ = await this.CallAsync(HttpMethod.Patch, $"twins/{this.devicePath["devices/".Length..]}/properties/reported", content, CancellationToken.None);
    }

    public Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken)
        => this.CallJsonAsync<FileUploadSasUriResponse>($"{this.devicePath}/files", request, cancellationToken);

    public async Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken)
    {
        using var _ = await this.CallAsync(HttpMethod.Post, $"{this.devicePath}/files/notifications",
            JsonContent.Create(notification, options: HubHttpClient.Json), cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        this.Dispose();
        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        this.hub.Dispose();
        this.SetStatus(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close);
    }

    private Task<HttpResponseMessage> CallAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
        => this.TrackAsync(() => this.hub.SendAsync(method, path, content, cancellationToken));

    private Task<T> CallJsonAsync<T>(string path, object body, CancellationToken cancellationToken)
        => this.TrackAsync(() => this.hub.SendJsonAsync<T>(HttpMethod.Post, path, body, cancellationToken));

    private async Task<T> TrackAsync<T>(Func<Task<T>> call)
    {
        try
        {
            var result = await call();
            this.SetStatus(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
            return result;
        }
        catch (UnauthorizedException)
        {
            this.SetStatus(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Bad_Credential);
            throw;
        }
        catch (HttpRequestException)
        {
            // The error is rethrown at once with no retry, whereas the Azure IoT device SDK's
            // DeviceClient applies its retry policy, exponential backoff by default, to operations
            // that fail with transient communication errors.
            this.SetStatus(ConnectionStatus.Disconnected_Retrying, ConnectionStatusChangeReason.Communication_Error);
            throw;
        }
    }

    private void SetStatus(ConnectionStatus newStatus, ConnectionStatusChangeReason reason)
    {
        if (this.status != newStatus)
        {
            this.status = newStatus;
            this.connectionStatusChangesHandler?.Invoke(newStatus, reason);
        }
    }
}
