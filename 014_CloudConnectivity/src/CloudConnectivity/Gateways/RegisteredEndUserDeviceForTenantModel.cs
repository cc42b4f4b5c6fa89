using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Service control GraphQL mutation class for resulting details of end-user device registration for a tenant.
/// Includes deviceId, deviceKey IdScope (not sure on use of IdScope)
/// </summary>
public sealed class RegisteredEndUserDeviceForTenantModel
{
    public sealed class RegisteredEndUserDeviceForTenantModelRootObject
    {
        /// <summary>
        /// The property name has to match the mutation's result field, otherwise deserialization
        /// leaves it null.
        /// </summary>
        public RegisterEndUserDeviceForTenant RegisterEndUserDeviceForTenant { get; set; }
    }

    public sealed class RegisterEndUserDeviceForTenant
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string DeviceId { get; set; }
        public string IdScope { get; set; }

        /// <summary>
        /// Masked so the key is hidden when this object is destructured into logs.
        /// </summary>
        [LogMasked]
        public string DeviceKey { get; set; }
        public string TenantId { get; set; }
    }
}
