/*
 * Declares a PFX re-export check that reports success through a bool.
 */
namespace LensControlService.Devices.Device.Certificates
{
    public interface ICertificatesUtilities
    {
        bool TryDecodeAndReexportPFX(byte[] certBody, string password, out byte[] reExportedBody);
    }
}
