/*
 * Forwards each IDeviceClient call to one Azure IoT DeviceClient. That client is made once, when
 * the instance is built, from the assigned hub's host name and an authentication method, and lives
 * until DisposeAsync.
 */
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.DeviceClient;

/// <summary>
/// The Azure IoT device client of the device's assigned hub.
/// </summary>
public sealed class AzureDeviceClient(string assignedHub, IAuthenticationMethod authenticationMethod) : IDeviceClient
{
    /// <summary>
    /// Built in the field initializer, so invalid hub or authentication arguments fail when the
    /// constructor runs, not at the first call.
    /// </summary>
    private readonly Microsoft.Azure.Devices.Client.DeviceClient client =
        Microsoft.Azure.Devices.Client.DeviceClient.Create(assignedHub, authenticationMethod);

    public Task SendEventAsync(Message message, CancellationToken cancellationToken)
        => this.client.SendEventAsync(message, cancellationToken);

    /// <summary>
    /// The '!' only silences the nullable warning; whatever ReceiveAsync returns, null included,
    /// reaches the caller unchanged.
    /// </summary>
    public async Task<Message> ReceiveCloudToDeviceMessageAsync(CancellationToken cancellationToken)
        => (await this.client.ReceiveAsync(cancellationToken))!;

    /// <summary>
    /// Completing tells the hub that the message was handled, so it is not delivered again.
    /// </summary>
    public Task CompleteAsync(Message message, CancellationToken cancellationToken)
        => this.client.CompleteAsync(message, cancellationToken);

    public Task UpdateDeviceTwinReportedPropertiesAsync(TwinCollection reportedProperties)
        => this.client.UpdateReportedPropertiesAsync(reportedProperties);

    public Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken)
        => this.client.GetFileUploadSasUriAsync(request, cancellationToken);

    /// <summary>
    /// Belongs after the blob upload to the SAS URI from GetFileUploadSasUriAsync, and tells the
    /// hub how that upload ended.
    /// </summary>
    public Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken)
        => this.client.CompleteFileUploadAsync(notification, cancellationToken);

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler)
        => this.client.SetConnectionStatusChangesHandler(handler);

    /// <summary>
    /// Disposes the underlying client; no other call is valid after it.
    /// </summary>
    public ValueTask DisposeAsync() => this.client.DisposeAsync();
}
