using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Service control GraphQL mutation class for resulting details of MTR device registration.
/// Includes deviceId, deviceKey IdScope (not sure on use of IdScope)
/// </summary>
public sealed class RegisteredDeviceModel
{
    /// <summary>
    /// This wrapper mirrors the response shape, where the result sits under the mutation's name.
    /// </summary>
    public sealed class RegisteredDeviceModelRootObject
    {
        public RegisterMTRDevice RegisterMTRDevice { get; set; }
    }

    public sealed class RegisterMTRDevice
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string DeviceId { get; set; }
        public string IdScope { get; set; }

        /// <summary>
        /// LogMasked masks the key when this object is destructured into logs.
        /// </summary>
        [LogMasked]
        public string DeviceKey { get; set; }
        public string TenantId { get; set; }
    }
}
