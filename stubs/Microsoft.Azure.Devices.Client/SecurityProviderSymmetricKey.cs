// Stand-in for the Azure IoT SDKs' symmetric-key security provider: a registration id with its primary and secondary keys.
namespace Microsoft.Azure.Devices.Shared;

public sealed class SecurityProviderSymmetricKey(string registrationId, string primaryKey, string? secondaryKey) : IDisposable
{
    public string GetRegistrationID() => registrationId;

    public string GetPrimaryKey() => primaryKey;

    public string? GetSecondaryKey() => secondaryKey;

    public void Dispose()
    {
    }
}
