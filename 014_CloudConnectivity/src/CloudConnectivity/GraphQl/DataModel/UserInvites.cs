namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The invitations to tenants that the signed-in user has received.
/// </summary>
public record UserInvites
{
    public List<UserInvite> Invites { get; init; } = [];
}
