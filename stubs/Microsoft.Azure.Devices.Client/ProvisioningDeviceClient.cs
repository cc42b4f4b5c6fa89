// Stand-in for Microsoft.Azure.Devices.Provisioning.Client's ProvisioningDeviceClient: registers a device, with its
// symmetric key, at the provisioning service of an id scope, which answers the IoT hub that the device is assigned to.
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Client;

public sealed class ProvisioningDeviceClient
{
    private static readonly TimeSpan TokenValidity = TimeSpan.FromHours(1);

    private readonly string globalDeviceEndpoint;
    private readonly string idScope;
    private readonly SecurityProviderSymmetricKey security;

    private ProvisioningDeviceClient(string globalDeviceEndpoint, string idScope, SecurityProviderSymmetricKey security)
    {
        this.globalDeviceEndpoint = globalDeviceEndpoint;
        this.idScope = idScope;
        this.security = security;
    }

    public static ProvisioningDeviceClient Create(string globalDeviceEndpoint, string idScope, SecurityProviderSymmetricKey security)
        => new(globalDeviceEndpoint, idScope, security);

    public async Task<DeviceRegistrationResult> RegisterAsync(CancellationToken cancellationToken = default)
    {
        string registrationId = this.security.GetRegistrationID();
        using var client = new HubHttpClient(this.globalDeviceEndpoint,
            resource => SharedAccessSignature.Create(this.security.GetPrimaryKey(), resource, TokenValidity));
        return await client.SendJsonAsync<DeviceRegistrationResult>(HttpMethod.Put,
            $"{Uri.EscapeDataString(this.idScope)}/registrations/{Uri.EscapeDataString(registrationId)}/register",
            new { RegistrationId = registrationId }, cancellationToken);
    }
}

/// <summary>Stand-in for the provisioning service's answer: the device and the hub it is assigned to.</summary>
public sealed class DeviceRegistrationResult
{
    public string? DeviceId { get; set; }

    public string? AssignedHub { get; set; }
}
