// Stand-in for the Azure IoT SDKs' symmetric-key security provider: a registration id with its primary key (and a
// secondary key, which the provisioning here does not use).
namespace Microsoft.Azure.Devices.Shared;

public sealed class SecurityProviderSymmetricKey(string registrationId, string primaryKey, string? secondaryKey) : IDisposable
{
    public string GetRegistrationID() => registrationId;

    public string GetPrimaryKey() => primaryKey;

    public void Dispose()
    {
    }
}
