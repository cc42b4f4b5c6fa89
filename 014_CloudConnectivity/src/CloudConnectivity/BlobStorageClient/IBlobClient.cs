using Azure.Storage.Blobs.Models;

namespace LensControlService.CloudConnectivity.BlobStorageClient;

/// <summary>
/// A blob of Azure Blob Storage that a file is uploaded to.
/// </summary>
public interface IBlobClient
{
    Task UploadAsync(Stream content, BlobUploadOptions options, CancellationToken cancellationToken);
}
