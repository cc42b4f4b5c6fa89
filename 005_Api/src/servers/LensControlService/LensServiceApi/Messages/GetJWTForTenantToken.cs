using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the JSON Web Token of a tenant token (answered with <see cref="TenantTokenJWT"/>).
/// </summary>
public record GetJWTForTenantToken : JsonMessage
{
    public string TenantToken { get; init; } = "";
}
