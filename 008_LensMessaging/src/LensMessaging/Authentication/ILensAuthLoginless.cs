using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging.Authentication;

/// <summary>
/// Represents information about a user in a loginless scenario.
/// </summary>
/// <param name="Subject">The user OID</param>
/// <param name="EncryptedMail">The encrypted mail</param>
/// <param name="EncryptedUserName">The encrypted user name</param>
/// <param name="EncryptedFullName">The encrypted full name</param>
public record LoginlessUserInfo(string Subject, string EncryptedMail, string EncryptedUserName, string EncryptedFullName);

/// <summary>
/// Client id and secret exchanged for a tenant token and later reused to request a new JWT without
/// asking for them again.
/// </summary>
record ClientCredentials(string ClientId, string ClientSecret);
/// <summary>
/// Cached login state for one tenant token. JWT may be null when the auth service returned none.
/// Records compare by value.
/// </summary>
record AuthDetails(string TenantToken, ClientCredentials ClientCreds, string? JWT);

/// <summary>
///     This class makes it possible to log in to the Lens cloud using a tenant token.
/// </summary>
public interface ILensAuthLoginless
{
    /// <summary>
    /// Gets a Json Web Token (JWT) for a tenant identified by its tenant token.
    /// </summary>
    /// <param name="tenantToken">The tenant token</param>
    /// <param name="cancellation">The cancellation token</param>
    /// <param name="forceRefresh">True to refresh the JWT even if it is still valid</param>
    /// <returns>The JWT</returns>
    Task<string?> GetJWTForTenantTokenAsync(string tenantToken, CancellationToken cancellation, bool forceRefresh = false);

    /// <summary>
    /// Gets userinfo for a user in a loginless tenant.
    /// userOID = auth0|hash, where hash = sha256(username@tenantid|mail)
    /// Mail, user name and full name are encrypted using a key fetched from GetEncryptionKeyAsync().
    /// </summary>
    /// <param name="tenantId">The tenant id</param>
    /// <param name="tenantToken">The tenant token</param>
    /// <param name="mail">The mail</param>
    /// <param name="userName">The user name</param>
    /// <param name="fullName">The full name</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The loginless user info</returns>
    Task<LoginlessUserInfo> GetLoginlessUserInfoAsync(string? tenantId, string tenantToken, string? mail, string? userName, string? fullName, CancellationToken cancellationToken);
}
