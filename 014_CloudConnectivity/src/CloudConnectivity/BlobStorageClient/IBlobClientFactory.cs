namespace LensControlService.CloudConnectivity.BlobStorageClient;

/// <summary>
/// Makes the client of a blob from its address (with its SAS token).
/// </summary>
public interface IBlobClientFactory
{
    IBlobClient CreateBlobClient(Uri blobUri);
}
