namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A tenant invitation that waits for the user's answer.
/// </summary>
public record TenantAccessorPendingInvitationResponse
{
    public string Id { get; init; } = "";
    public string ResourceId { get; init; } = "";
    public string TenantName { get; init; } = "";
    public string InvitedByEmail { get; init; } = "";
}
