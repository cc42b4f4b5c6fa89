// Stand-in for the Azure IoT device SDK's authentication method: the device's identity and the shared access
// signature that proves it to the hub.
namespace Microsoft.Azure.Devices.Client;

public interface IAuthenticationMethod
{
    string DeviceId { get; }

    /// <summary>A shared access signature for the resource (hub address and path), valid for the given time.</summary>
    string CreateSharedAccessSignature(string resource, TimeSpan validity);
}
