/*
 * Re-encodes a PKCS#12 (PFX) bundle: loads it with the given password as exportable, then exports
 * it again under the same password using three-key Triple DES with SHA-1 and 2048 iterations.
 */
using LensControlService.Utilities;

using Microsoft.Extensions.Logging;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LensControlService.Devices.Device.Certificates;

public sealed class CertificatesUtilities : ICertificatesUtilities
{
    private readonly ILogger<CertificatesUtilities> logger;


    public CertificatesUtilities(ILogger<CertificatesUtilities> logger)
    {
        this.logger = logger;
    }
    /// <summary>
    /// Returns false when loading fails or the bundle holds no certificates; returns true once a
    /// non-empty bundle loads, even if re-export then fails, in which case reExportedBody stays
    /// null.
    /// </summary>
    public bool TryDecodeAndReexportPFX(byte[] certBody, string password, out byte[]? reExportedBody)
    {
        reExportedBody = null;

        try
        {
            // The Exportable flag is needed so ExportPkcs12 can write the private keys out again.
            X509Certificate2Collection certificates = X509CertificateLoader.LoadPkcs12Collection(
                                               certBody,
                                               password,
                                               X509KeyStorageFlags.Exportable
                                             );
            if (certificates.Count > 0)
            {
                try
                {
                    PbeParameters pbeParameters = new(
                PbeEncryptionAlgorithm.TripleDes3KeyPkcs12,
                HashAlgorithmName.SHA1,  // PRF hash algorithm
                2048                     // iterations count
            );
                    // The same password protects the re-exported bundle as the input, so callers
                    // keep using one password.
                    reExportedBody = certificates.ExportPkcs12(pbeParameters, password);
                    return true;
                }

                catch (Exception e)
                {
                    logger.LogError(e, "Unexpected exception during certificate export to TripleDes3KeyPkcs12: {message}", e.Message);
                    return true;
                }
            }
        }

        catch (Exception ex)
        {
            logger.LogError(ex, "Exception during certificate decryption: {message}", ex.Message);
        }

        return false;
    }
}
