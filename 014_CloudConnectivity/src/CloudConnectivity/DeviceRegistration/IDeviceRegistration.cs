using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.DeviceRegistration;

/// <summary>
/// The device's registration with the IoT hub provisioning service, by its symmetric key.
/// </summary>
public interface IDeviceRegistration
{
    /// <summary>How the device proves itself to its hub.</summary>
    IAuthenticationMethod GetAuthenticationMethod(string deviceId, SecurityProviderSymmetricKey securityProvider);

    /// <summary>Registers the device at the provisioning service of the id scope, which assigns it a hub.</summary>
    Task<DeviceRegistrationResult> CreateDeviceRegistration(string idScope, SecurityProviderSymmetricKey securityProvider);
}
