// Stand-in for Microsoft.Azure.Devices.Client.Message: the bytes of a device-to-cloud or cloud-to-device message,
// with its content type and, for a received one, the lock token that completes it.
namespace Microsoft.Azure.Devices.Client;

public sealed class Message(byte[] bytes) : IDisposable
{
    public string? ContentType { get; set; }

    public string? ContentEncoding { get; set; }

    public string LockToken { get; internal set; } = "";

    public byte[] GetBytes() => bytes;

    public void Dispose()
    {
    }
}
