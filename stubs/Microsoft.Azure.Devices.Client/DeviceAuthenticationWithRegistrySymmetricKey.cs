// Stand-in for the Azure IoT device SDK's authentication with the device's symmetric key: signs with HMAC-SHA256.
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client;

public sealed class DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key) : IAuthenticationMethod
{
    public string DeviceId { get; } = deviceId;

    public string CreateSharedAccessSignature(string resource, TimeSpan validity)
        => SharedAccessSignature.Create(key, resource, validity);
}
