/*
 * Keeps one cached set of tenant token, client credentials and JWT, and hands out a JWT for a
 * tenant token by reusing it, refreshing it from the stored credentials, or fetching new
 * credentials via GraphQL and exchanging them for a JWT. A Lock guards brief reads and writes of
 * the cached details, and a SemaphoreSlim lets only one caller at a time run the network steps.
 * Each path checks the cache again after taking the semaphore, so callers that were waiting reuse
 * the token the first caller obtained. A separate method derives a user OID by hashing user data
 * and encrypts the mail and names with a key fetched for that OID.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.Authentication;
using LensControlService.CloudConnectivity.Encryption;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging.Authentication;

/// <summary>
///     Concrete auth class implementing ILensAuthLoginless
///     This class makes it possible to log in to the Lens cloud using a tenant token
/// </summary>
internal sealed class LensAuthLoginless : ILensAuthLoginless, IDisposable
{
    private ILogger<LensAuthLoginless> m_logger;
    private IGraphQlQuery m_graphQlQuery;
    private ILensAuth m_lensAuth;
    private ILensEncryption m_lensEncryption;
    
    // Private data storage for auth details
    private AuthDetails? currentAuthDetails;
    /// <summary>
    /// Written together with currentAuthDetails whenever a new JWT is stored.
    /// </summary>
    private ClientCredentials? persistedCredentials;
    private string? persistedTenantToken;
    
    // Semaphore to prevent concurrent token operations
    private readonly SemaphoreSlim tokenAcquisitionSemaphore;
    /// <summary>
    /// Held only around copying or replacing the currentAuthDetails reference, never across an
    /// await, while the semaphore covers the slow network calls.
    /// </summary>
    private readonly Lock authDetailsLock;
    public LensAuthLoginless(ILogger<LensAuthLoginless> logger, IGraphQlQuery graphQlQuery, ILensAuth lensAuth, ILensEncryption lensEncryption)
    {
        m_logger = logger;
        m_graphQlQuery = graphQlQuery;
        m_lensAuth = lensAuth;
        m_lensEncryption = lensEncryption;
        tokenAcquisitionSemaphore = new SemaphoreSlim(1, 1);
        authDetailsLock = new Lock();
    }

    /// <summary>
    /// A call with a different tenant token drops the cache, so only the most recent token's
    /// credentials and JWT are kept.
    /// </summary>
    public async Task<string?> GetJWTForTenantTokenAsync(string tenantToken, CancellationToken cancellation, bool forceRefresh = false)
    {
        m_logger.LogDebug("Get JWT for token {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));

        // Runs after the debug log, so an empty token is still logged in masked form before the
        // exception.
        if (string.IsNullOrWhiteSpace(tenantToken))
        {
            m_logger.LogError("Tenant token is empty");
            throw new Exception("Tenant token is empty");
        }

        // Thread-safe access to current auth details
        AuthDetails? localAuthDetails;
        // Takes a snapshot so the checks below use one consistent AuthDetails even if another
        // caller replaces the field meanwhile.
        using (authDetailsLock.EnterScope())
        {
            localAuthDetails = currentAuthDetails;
        }
        if (localAuthDetails != null)
        {
            if (localAuthDetails.TenantToken == tenantToken)
            {
                m_logger.LogDebug("Using current auth details for {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));

                // A forced refresh skips the validity check and goes straight to a new JWT.
                if (!forceRefresh && await m_lensAuth.IsJWTValid(localAuthDetails.JWT))
                {
                    m_logger.LogDebug("JWT still valid for {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
                    return localAuthDetails.JWT;
                }

                // Need to refresh - acquire semaphore
                m_logger.LogDebug("Refreshing JWT for {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
                await tokenAcquisitionSemaphore.WaitAsync(cancellation);
                try
                {
                    // Double-check after acquiring semaphore
                    AuthDetails? localCheckAuthDetails;
                    using (authDetailsLock.EnterScope())
                    {
                        localCheckAuthDetails = currentAuthDetails;
                    }
                    // Skipped when forceRefresh is set, so a forced call always requests a new JWT
                    // even if another caller just refreshed.
                    if (localCheckAuthDetails != null && localCheckAuthDetails.TenantToken == tenantToken && !forceRefresh)
                    {
                        if (await m_lensAuth.IsJWTValid(localCheckAuthDetails.JWT))
                        {
                            m_logger.LogDebug("JWT was refreshed by another thread");
                            return localCheckAuthDetails.JWT;
                        }
                    }

                    string? jwt = null;
                    try
                    {
                        // Uses the client credentials saved from the snapshot, so a refresh needs
                        // no GraphQL round trip.
                        jwt = await m_lensAuth.GetJWTForClientCredentialsAsync(localAuthDetails.ClientCreds.ClientId, localAuthDetails.ClientCreds.ClientSecret, cancellation);
                    }
                    catch (Exception ex)
                    {
                        m_logger.LogError(ex, "Problem refreshing JWT");
                        throw;
                    }
                    // When the refresh returns null, nothing is stored and, once the semaphore is
                    // released, execution continues into the acquisition path below.
                    if (jwt != null)
                    {
                        // Save the result to private storage
                        using (authDetailsLock.EnterScope())
                        {
                            var newCredentials = new ClientCredentials(localAuthDetails.ClientCreds.ClientId, localAuthDetails.ClientCreds.ClientSecret);
                            currentAuthDetails = new AuthDetails(tenantToken, newCredentials, jwt);
                            
                            // Save persisted data
                            persistedCredentials = newCredentials;
                            persistedTenantToken = tenantToken;
                        }
                        return jwt;
                    }
                }
                finally
                {
                    tokenAcquisitionSemaphore.Release();
                }
            }
            else
            {
                // A new tenant token invalidates the stored credentials, which belong to the old
                // tenant.
                m_logger.LogInformation("Clearing current auth details for new tenant token {TenantToken}", 
                    DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
                
                // Clear auth details when tenant token doesn't match
                using (authDetailsLock.EnterScope())
                {
                    currentAuthDetails = null;
                }
            }
        }

        // Use semaphore to prevent concurrent token acquisition
        await tokenAcquisitionSemaphore.WaitAsync(cancellation);
        try
        {
            // Check again inside semaphore in case another thread just updated it
            string? recentJwt = null;
            using (authDetailsLock.EnterScope())
            {
                // Any stored JWT for the same token is returned here without a validity check.
                if (currentAuthDetails != null && currentAuthDetails.TenantToken == tenantToken)
                {
                    recentJwt = currentAuthDetails.JWT;
                }
            }
            
            if (recentJwt != null)
            {
                m_logger.LogDebug("Token was acquired by another thread");
                return recentJwt;
            }

            // Exchanges the tenant token for client id and secret, then trades those for a JWT. An
            // exception from either call leaves the cache unchanged and releases the semaphore in
            // the finally block.
            var clientCredentialsFromTenantTokenResponse = await m_graphQlQuery.ClientCredentialsFromTenantTokenAsync(tenantToken, cancellation);

            var jwtToken = await m_lensAuth.GetJWTForClientCredentialsAsync(clientCredentialsFromTenantTokenResponse.ClientCredentialsFromTenantToken.Id, clientCredentialsFromTenantTokenResponse.ClientCredentialsFromTenantToken.Secret, cancellation);
            
            // Save and persist the new token
            using (authDetailsLock.EnterScope())
            {
                var newCredentials = new ClientCredentials(clientCredentialsFromTenantTokenResponse.ClientCredentialsFromTenantToken.Id,
                                                         clientCredentialsFromTenantTokenResponse.ClientCredentialsFromTenantToken.Secret);
                currentAuthDetails = new AuthDetails(tenantToken, newCredentials, jwtToken);
                
                // Save persisted data
                persistedCredentials = newCredentials;
                persistedTenantToken = tenantToken;
            }
            return jwtToken;
        }
        finally
        {
            tokenAcquisitionSemaphore.Release();
        }
    }

    public async Task<LoginlessUserInfo> GetLoginlessUserInfoAsync(string? tenantId, string tenantToken, string? mail, string? userName, string? fullName, CancellationToken cancellationToken)
    {
        // For example, userName "user1", tenantId "t1" and a null mail give the hash source
        // "user1@t1|". A null userName or tenantId becomes an empty string in the interpolation.
        var hashSource = $"{userName}@{tenantId}|{mail ?? ""}";
        using var sha = SHA256.Create();
        // SHA-256 yields 32 bytes, so this is a 64-character lowercase hex string.
        var tHash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(hashSource))).ToLower();
        string userOID = $"auth0|{tHash}";

        var encryptedMail = mail;
        
        // The key is fetched even when mail, user name and full name are all empty.
        var encKey = await m_lensEncryption.GetEncryptionKeyAsync(userOID, tenantToken, cancellationToken);
        
        // Null or empty values are passed through unencrypted, so the result may hold null or
        // empty fields.
        if (!String.IsNullOrEmpty(encryptedMail))
        {
            encryptedMail = m_lensEncryption.Encrypt(encryptedMail, encKey);
        }

        var encryptedUserName = userName;
        if (!string.IsNullOrEmpty(encryptedUserName))
        {
            encryptedUserName = m_lensEncryption.Encrypt(encryptedUserName, encKey);
        }
        
        var encryptedFullName = fullName;
        if (!string.IsNullOrEmpty(encryptedFullName))
        {
            encryptedFullName = m_lensEncryption.Encrypt(encryptedFullName, encKey);
        }
        
        return new LoginlessUserInfo(userOID, encryptedMail, encryptedUserName, encryptedFullName);
    }

    /// <summary>
    /// Only the semaphore is disposed, because the Lock needs no disposal.
    /// </summary>
    public void Dispose()
    {
        tokenAcquisitionSemaphore?.Dispose();
    }
}
