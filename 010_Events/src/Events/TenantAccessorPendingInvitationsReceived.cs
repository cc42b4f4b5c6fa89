namespace LensControlService.Events;

/// <summary>
/// The tenant invitations that wait for the user's answer.
/// </summary>
public record TenantAccessorPendingInvitationsReceived : IEvent
{
    public List<PendingInvitation> PendingInvitations { get; init; } = new();

    public record PendingInvitation
    {
        public string InvitationId { get; init; } = "";
        public string ResourceId { get; init; } = "";
        public string TenantName { get; init; } = "";
        public string InvitedByEmail { get; init; } = "";
    }
}
