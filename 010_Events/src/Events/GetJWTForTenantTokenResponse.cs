namespace LensControlService.Events;

/// <summary>
/// The token for a tenant token, or why there is none.
/// </summary>
public record GetJWTForTenantTokenResponse : IEvent
{
    public string TenantToken { get; init; } = "";
    public string JWT { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
}
