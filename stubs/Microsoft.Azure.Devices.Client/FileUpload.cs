// Stand-in for the Azure IoT device SDK's file upload messages (Microsoft.Azure.Devices.Client.Transport): the request
// for a blob address, the hub's answer, and the notification that ends the upload.
namespace Microsoft.Azure.Devices.Client.Transport;

public sealed class FileUploadSasUriRequest
{
    public string BlobName { get; set; } = "";
}

public sealed class FileUploadSasUriResponse
{
    public string CorrelationId { get; set; } = "";

    public string HostName { get; set; } = "";

    public string ContainerName { get; set; } = "";

    public string BlobName { get; set; } = "";

    public string SasToken { get; set; } = "";

    /// <summary>The blob's address with its SAS token; a host with a port (a local one) is reached over HTTP.</summary>
    public Uri GetBlobUri()
    {
        string scheme = this.HostName.Contains(':') ? "http" : "https";
        return new Uri($"{scheme}://{this.HostName}/{this.ContainerName}/{Uri.EscapeDataString(this.BlobName).Replace("%2F", "/")}{this.SasToken}");
    }
}

public sealed class FileUploadCompletionNotification
{
    public string CorrelationId { get; set; } = "";

    public bool IsSuccess { get; set; }

    public int StatusCode { get; set; }

    public string StatusDescription { get; set; } = "";
}
