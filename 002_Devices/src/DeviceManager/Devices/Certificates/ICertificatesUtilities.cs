/*
 * Carries the data for installing a device certificate; every property defaults to an empty
 * string, never null.
 */
using LensControlService.Utilities;

namespace LensControlService.Devices.Device.Certificates;

public sealed class InstallDeviceCertificateData
{
    public string FilePath { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Id { get; set; } = "";
    public string CertType { get; set; } = "";
}
