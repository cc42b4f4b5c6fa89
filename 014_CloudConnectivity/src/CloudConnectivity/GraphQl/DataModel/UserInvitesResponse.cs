namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The cloud's answer to the user invitations query.
/// </summary>
public record UserInvitesResponse
{
    public UserInvites? UserInvites { get; init; }
}
