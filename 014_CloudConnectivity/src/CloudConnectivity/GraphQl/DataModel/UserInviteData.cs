namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The invitation that an accept or reject mutation has answered.
/// </summary>
public record UserInviteData
{
    public UserInvite Invite { get; init; } = new();
}
