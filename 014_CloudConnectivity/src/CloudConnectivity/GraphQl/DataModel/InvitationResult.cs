namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The outcome of accepting or declining an invitation: the invitation's id, or the error.
/// </summary>
public sealed record InvitationResult(string? Id, string? Error);
