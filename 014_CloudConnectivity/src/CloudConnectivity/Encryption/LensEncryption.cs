using System.Security.Cryptography;
using System.Text;
using LensControlService.CloudConnectivity.GraphQl;

namespace LensControlService.CloudConnectivity.Encryption;

/// <summary>
/// Agrees a key with the Lens cloud by an elliptic-curve Diffie-Hellman exchange (P-256) of public keys and vectors,
/// the key being the SHA-256 of the shared secret between the two vectors; encrypts with AES-GCM, giving the base64
/// of nonce, cipher text and tag.
/// </summary>
public sealed class LensEncryption(IGraphQlQuery graphQlQuery) : ILensEncryption
{
    public async Task<byte[]> GetEncryptionKeyAsync(string userOID, string tenantToken, CancellationToken cancellationToken)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] clientVector = RandomNumberGenerator.GetBytes(16);
        var response = await graphQlQuery.ExchangePublicKeyAsync(Convert.ToBase64String(clientVector),
            Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()), userOID, tenantToken, cancellationToken);
        var exchange = response?.ExchangePublicKey;
        if (exchange is not { Success: true })
        {
            throw new CryptographicException("The Lens cloud refused the key exchange");
        }

        using var server = ECDiffieHellman.Create();
        server.ImportSubjectPublicKeyInfo(Convert.FromBase64String(exchange.ServerPublicKey), out _);
        return ecdh.DeriveKeyFromHash(server.PublicKey, HashAlgorithmName.SHA256, clientVector, Convert.FromBase64String(exchange.ServerVector));
    }

    public string Encrypt(string plainText, byte[] key)
    {
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] result = new byte[AesGcm.NonceByteSizes.MaxSize + plain.Length + AesGcm.TagByteSizes.MaxSize];
        var nonce = result.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(nonce, plain, result.AsSpan(nonce.Length, plain.Length), result.AsSpan(nonce.Length + plain.Length));
        return Convert.ToBase64String(result);
    }
}
