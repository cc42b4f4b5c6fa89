namespace LensControlService.CloudConnectivity.Encryption;

/// <summary>
/// Encrypts a loginless user's personal data with a key agreed with the Lens cloud.
/// </summary>
public interface ILensEncryption
{
    Task<byte[]> GetEncryptionKeyAsync(string userOID, string tenantToken, CancellationToken cancellationToken);

    string Encrypt(string plainText, byte[] key);
}
