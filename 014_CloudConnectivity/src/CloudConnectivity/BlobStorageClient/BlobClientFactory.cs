/*
 * Puts Azure's BlobClient behind IBlobClient, so callers can upload without holding the SDK type.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace LensControlService.CloudConnectivity.BlobStorageClient;

/// <summary>
/// Makes Azure Blob Storage clients.
/// </summary>
public sealed class BlobClientFactory : IBlobClientFactory
{
    /// <summary>
    /// No credential is passed, so the blob URI itself must carry its SAS token.
    /// </summary>
    public IBlobClient CreateBlobClient(Uri blobUri) => new AzureBlobClient(new BlobClient(blobUri));

    private sealed class AzureBlobClient(BlobClient blobClient) : IBlobClient
    {
        public Task UploadAsync(Stream content, BlobUploadOptions options, CancellationToken cancellationToken)
            => blobClient.UploadAsync(content, options, cancellationToken);
    }
}
