using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The token for a tenant token, or why there is none.
/// </summary>
public record TenantTokenJWT : JsonMessage
{
    public string TenantToken { get; init; } = "";
    public string JWT { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
}
