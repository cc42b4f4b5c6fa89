namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The invitations that the user of a Lens account received.
/// </summary>
public record UserInvites
{
}
