using System.Collections.Immutable;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The tenant invitations that wait for the user's answer.
/// </summary>
public record TenantAccessorPendingInvitationsResponse : JsonMessage
{
    public ImmutableList<TenantAccessorPendingInvitationResponse>? PendingInvitations { get; init; }
}
