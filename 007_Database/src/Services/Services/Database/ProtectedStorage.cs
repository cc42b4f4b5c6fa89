/*
 * Moves a plaintext JSON secrets file into the key-value database in encrypted form, and later
 * reads single values back out of it. The transfer encrypts the file bytes with a new AES-CBC key
 * and IV, wraps that AES key with an RSA key held as a non-exportable machine key in a CNG
 * provider, and stores the ciphertext, wrapped key and IV under three database keys. Only after
 * all three are saved is the file truncated. Reads decrypt from the database when ciphertext is
 * present on Windows, otherwise read the file as plain text, then walk a colon-separated path
 * through the JSON.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace LensControlService.Database;

[SupportedOSPlatform("windows")]
public sealed class ProtectedStorage : IProtectedStorage
{
    private static readonly string secretsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "secrets.json");
    private const string KeyName = "ValnenexLens";
    /// <summary>
    /// Compared against IOException.HResult to tell a file locked by another process apart from
    /// other I/O failures.
    /// </summary>
    private const int ERROR_SHARING_VIOLATION = -2147024864;
    private const string SECRETS_KEY = "GraphQlSecrets";
    private const string BASE64CBCKEY_KEY = "file.iv";
    private const string TPM_KEY = "TPM";

    private readonly IKeyValueDatabase database;
    private readonly ILogger<ProtectedStorage> logger;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Picks the software key storage provider instead of the platform crypto provider, both when
    /// creating the RSA key and when opening it for decryption, so the same setting must be used
    /// for transfer and reads.
    /// </summary>
    private readonly bool useMicrosoftSoftwareKeyStorageProvider;

    public ProtectedStorage(
      IKeyValueDatabase database,
      ILogger<ProtectedStorage> logger,
      IFileSystem fileSystem,
      bool useMicrosoftSoftwareKeyStorageProvider = false)
    {
        this.database = database;
        this.logger = logger;
        this.fileSystem = fileSystem;
        this.useMicrosoftSoftwareKeyStorageProvider = useMicrosoftSoftwareKeyStorageProvider;
    }
      
    /// <summary>
    /// Runs the transfer once per loop pass, looping again only when HandleIOExceptionAsync reports
    /// a sharing violation; every other outcome leaves through break or with retry still false.
    /// </summary>
    public async Task TransferSecretsAsync(CancellationToken cancellationToken)
    {
        bool retry;
        do
        {
            try
            {
                retry = false;
                await using Stream fs = fileSystem.OpenFile(secretsPath);

                if (fileSystem.IsFileEmpty(fs))
                {
                    logger.LogDebug("File {SecretsPath} empty, skipping transfer", secretsPath);
                    // Break leaves the do-while directly, so an empty file ends the transfer
                    // without touching the database.
                    break;
                }

                if (!OperatingSystem.IsWindows())
                {
                    logger.LogDebug("CNG key storage provider is not supported on this OS");
                    break;
                }

                byte[] plainData = await ReadFileDataAsync(fs, cancellationToken);

                using Aes aes = GenerateAes();
                byte[] encrypted = EncryptData(plainData, aes);
                using CngKey key = GetOrCreateCngKey(useMicrosoftSoftwareKeyStorageProvider);
                // The wrapped key and the ciphertext are saved before the file is cleared, so an
                // exception from either save leaves the plaintext file in place for a later
                // attempt.
                await SaveEncryptedAesKeyToDatabaseAsync(database, aes.Key, key, cancellationToken);
                await SaveEncryptedDataToDatabaseAsync(database, logger, encrypted, aes.IV, cancellationToken);

                await ClearFileContentsAsync(fs);
                break;
            }
            catch (CryptographicException ex)
            {
                logger.LogError(ex, "CNG key access denied — running without machine-level key protection. Secrets will not be encrypted with CNG");
                break;
            }
            catch (IOException ex)
            {
                // Any IOException other than a sharing violation returns false and is swallowed,
                // ending the loop with the file untouched.
                retry = await HandleIOExceptionAsync(ex, logger, cancellationToken);
            }
        } while (retry);
    }

    /// <summary>
    /// Returns "" when nothing can be read or decrypted, when the JSON is null, or when any path
    /// segment is missing.
    /// </summary>
    public string GetValue(string key)
    {
        string plainString = DecryptOrReadSecrets();
        if (string.IsNullOrEmpty(plainString))
        {
            return "";
        }

        return ExtractValueFromJson(plainString, key);
    }

    private static async Task<byte[]> ReadFileDataAsync(Stream fs, CancellationToken cancellationToken)
    {
        byte[] plainData = new byte[fs.Length];
        // Reads exactly Length bytes; a shorter stream makes ReadExactlyAsync throw instead of
        // returning a partially filled buffer.
        await fs.ReadExactlyAsync(plainData.AsMemory(0, (int)fs.Length), cancellationToken);
        return plainData;
    }

    private static async Task SaveEncryptedDataToDatabaseAsync(
      IKeyValueDatabase database,
      ILogger logger,
      byte[] protectedData,
      byte[] iv,
      CancellationToken cancellationToken)
    {
        string protectedDataString = Convert.ToBase64String(protectedData);
        logger.LogInformation("Transferring secrets from {SecretsPath}", secretsPath);
        await database.SaveAsync(SECRETS_KEY, protectedDataString, cancellationToken);
        // The IV is stored separately because GenerateAes makes a new one per transfer and
        // DecryptData needs the same IV to undo CBC.
        await database.SaveAsync(BASE64CBCKEY_KEY, Convert.ToBase64String(iv), cancellationToken);
    }

    private static async Task ClearFileContentsAsync(Stream fs)
    {
        // Truncating the open stream in place empties the file without deleting it, so a later
        // IsFileEmpty check skips the transfer.
        fs.Seek(0, SeekOrigin.Begin);
        fs.SetLength(0);
        await fs.FlushAsync();
    }

    private static async Task SaveEncryptedAesKeyToDatabaseAsync(
      IKeyValueDatabase database,
      byte[] aesKey,
      CngKey key,
      CancellationToken cancellationToken)
    {
        using RSACng rsa = new RSACng(key);
        // Only the RSA private key in CNG can unwrap this value, so the database alone does not
        // reveal the AES key.
        byte[] encryptedAesKey = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
        string encryptedAesKeyString = Convert.ToBase64String(encryptedAesKey);
        await database.SaveAsync(TPM_KEY, encryptedAesKeyString, cancellationToken);
    }

    private static async Task<bool> HandleIOExceptionAsync(IOException ex, ILogger logger, CancellationToken cancellationToken)
    {
        if (ex.HResult == ERROR_SHARING_VIOLATION)
        {
            logger.LogWarning("File {SecretsPath} is used by other process", secretsPath);
            // Cancellation during the delay throws out of the transfer loop instead of returning
            // false.
            await Task.Delay(500, cancellationToken);
            logger.LogDebug("Retrying secret transfer");
            return true;
        }
        return false;
    }

    private static Aes GenerateAes()
    {
        Aes aes = Aes.Create();
        aes.GenerateKey();
        aes.GenerateIV();
        // Mode and padding must stay in step with DecryptData, or decryption of stored data will
        // fail.
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    private static byte[] EncryptData(byte[] plainData, Aes aes)
    {
        using var encryptor = aes.CreateEncryptor();
        return encryptor.TransformFinalBlock(plainData, 0, plainData.Length);
    }

    private string DecryptOrReadSecrets()
    {
        string protectedDataBase64 = database.Read(SECRETS_KEY);
        string encryptedAesKeyDataBase64 = database.Read(TPM_KEY);
        string ivDataBase64 = database.Read(BASE64CBCKEY_KEY);

        // Once secrets exist in the database they take priority; after a transfer the file has
        // been emptied, so falling back to it yields "" in GetValue.
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(protectedDataBase64))
        {
            return DecryptSecrets(protectedDataBase64, encryptedAesKeyDataBase64, ivDataBase64);
        }

        return fileSystem.ReadAllText(secretsPath);
    }

    private string DecryptSecrets(string protectedDataBase64, string encryptedAesKeyDataBase64, string ivDataBase64)
    {
        // All three stored values are needed: ciphertext, wrapped AES key and IV; if any is
        // missing nothing is decrypted.
        if (string.IsNullOrWhiteSpace(protectedDataBase64) ||
            string.IsNullOrWhiteSpace(encryptedAesKeyDataBase64) ||
            string.IsNullOrWhiteSpace(ivDataBase64))
        {
            logger.LogError("One or more required Base64 strings are null or empty");
            return "";
        }

        try
        {
            CngProvider cngProvider = useMicrosoftSoftwareKeyStorageProvider
              ? CngProvider.MicrosoftSoftwareKeyStorageProvider
              : CngProvider.MicrosoftPlatformCryptoProvider;

            using var cngKey = CngKey.Open(KeyName, cngProvider, CngKeyOpenOptions.MachineKey);
            byte[] protectedData = Convert.FromBase64String(protectedDataBase64);
            byte[] encryptedAesKey = Convert.FromBase64String(encryptedAesKeyDataBase64);
            byte[] iv = Convert.FromBase64String(ivDataBase64);

            using var rsa = new RSACng(cngKey);
            byte[] aesKey = rsa.Decrypt(encryptedAesKey, RSAEncryptionPadding.OaepSHA256);
            logger.LogDebug("Decrypted AES key");
            return DecryptData(protectedData, aesKey, iv);
        }
        catch (FormatException ex)
        {
            logger.LogError(ex, "Invalid Base64 string provided for decryption");
            return "";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to decrypt AES key");
            return "";
        }
    }

    private static string DecryptData(byte[] protectedData, byte[] aesKey, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = aesKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        byte[] jsonData = decryptor.TransformFinalBlock(protectedData, 0, protectedData.Length);

        return Encoding.UTF8.GetString(jsonData);
    }

    private static string ExtractValueFromJson(string plainString, string key)
    {
        JsonNode? parsed = JsonNode.Parse(plainString);
        if (parsed == null)
        {
            return "";
        }

        // For example, the key "Db:Port" against {"Db":{"Port":5432}} looks up "Db", then "Port",
        // and returns "5432".
        string[] pathSegments = key.Split(':');
        foreach (string segment in pathSegments)
        {
            JsonNode? current = parsed[segment];
            if (current == null)
            {
                return "";
            }
            parsed = current;
        }

        // For an object or array node ToString yields its JSON text, so a partial path returns the
        // whole subtree.
        return parsed!.ToString();
    }

    private static CngKey GetOrCreateCngKey(bool useMicrosoftSoftwareKeyStorageProvider = false)
    {
        CngProvider cngProvider = useMicrosoftSoftwareKeyStorageProvider
          ? CngProvider.MicrosoftSoftwareKeyStorageProvider
          : CngProvider.MicrosoftPlatformCryptoProvider;

        if (CngKey.Exists(KeyName, cngProvider, CngKeyOpenOptions.MachineKey))
        {
            return CngKey.Open(KeyName, cngProvider, CngKeyOpenOptions.MachineKey);
        }

        // The key is machine-wide, cannot be exported, and is limited to decryption, which RSA
        // encryption with the public part still allows.
        var creationParameters = new CngKeyCreationParameters
        {
            Provider = cngProvider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption
        };

        try
        {
            return CngKey.Create(CngAlgorithm.Rsa, KeyName, creationParameters);
        }
        catch (CryptographicException)
        {
            // Another process may have created the key between the Exists check and Create, so the
            // failure is tolerated only if the key now exists; otherwise the exception goes on to
            // TransferSecretsAsync.
            if (CngKey.Exists(KeyName, cngProvider, CngKeyOpenOptions.MachineKey))
            {
                return CngKey.Open(KeyName, cngProvider, CngKeyOpenOptions.MachineKey);
            }
            throw;
        }
    }
}
