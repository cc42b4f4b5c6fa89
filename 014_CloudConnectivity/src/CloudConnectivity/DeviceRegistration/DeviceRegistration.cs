/*
 * Registers the device with the provisioning service by a symmetric key, and builds the hub
 * authentication from the same key. The environment name chooses the configured provisioning
 * endpoint.
 */
using LensControlService.Interfaces;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;

namespace LensControlService.CloudConnectivity.DeviceRegistration;

/// <summary>
/// Registers the device at the provisioning service of the Lens environment ("Lens:{environment}:ProvisioningEndPoint").
/// </summary>
public sealed class DeviceRegistration(IConfiguration configuration, IEnvironmentProvider environmentProvider) : IDeviceRegistration
{
    /// <summary>
    /// Only the primary key is used. deviceId should be the one that registration assigned, or the
    /// hub refuses the key.
    /// </summary>
    public IAuthenticationMethod GetAuthenticationMethod(string deviceId, SecurityProviderSymmetricKey securityProvider)
        => new DeviceAuthenticationWithRegistrySymmetricKey(deviceId, securityProvider.GetPrimaryKey());

    public Task<DeviceRegistrationResult> CreateDeviceRegistration(string idScope, SecurityProviderSymmetricKey securityProvider)
    {
        // A missing setting throws at once, before any task exists.
        string endpoint = configuration[$"Lens:{environmentProvider.Lens}:ProvisioningEndPoint"]
            ?? throw new InvalidOperationException($"The setting Lens:{environmentProvider.Lens}:ProvisioningEndPoint names no provisioning service");
        // The result carries the assigned hub and the device id, the inputs that AzureDeviceClient
        // and GetAuthenticationMethod take.
        return ProvisioningDeviceClient.Create(endpoint, idScope, securityProvider).RegisterAsync();
    }
}
