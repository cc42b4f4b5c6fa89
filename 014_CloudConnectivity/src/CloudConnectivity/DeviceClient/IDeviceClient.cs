/*
 * The DeviceClient calls needed for telemetry, cloud-to-device messages, twin reported properties
 * and file upload. Being an interface, it lets LensDeviceClient run against a replacement.
 * Disposal comes from IAsyncDisposable.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.DeviceClient;

/// <summary>
/// The Azure IoT device client's calls that <see cref="LensDeviceClient"/> makes, so that they can be replaced.
/// </summary>
public interface IDeviceClient : IAsyncDisposable
{
    Task SendEventAsync(Message message, CancellationToken cancellationToken);

    /// <summary>
    /// Each message received here must later be passed to CompleteAsync.
    /// </summary>
    Task<Message> ReceiveCloudToDeviceMessageAsync(CancellationToken cancellationToken);

    Task CompleteAsync(Message message, CancellationToken cancellationToken);

    Task UpdateDeviceTwinReportedPropertiesAsync(TwinCollection reportedProperties);

    /// <summary>
    /// File upload runs in three steps: get the SAS URI, upload the blob to it, then call
    /// CompleteFileUploadAsync.
    /// </summary>
    Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken);

    Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken);

    void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler);
}
