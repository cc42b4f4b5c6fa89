namespace LensControlService.Events;

/// <summary>
/// A client asked for the JSON Web Token of a tenant token.
/// </summary>
public record GetJWTForTenantTokenRequested : IEvent
{
    public string TenantToken { get; init; } = "";
}
