namespace LensControlService.Events;

/// <summary>
/// The answer to a user's tenant invitation.
/// </summary>
public record TenantAccessorInvitationUserReceived : IEvent
{
    public string Id { get; init; } = "";
    public string ResponseType { get; init; } = "";
    public string Error { get; init; } = "";
}
