using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The answer to a user's tenant invitation.
/// </summary>
public record TenantAccessorInvitationUserResponse : JsonMessage
{
    public string Id { get; init; } = "";
    public string ResponseType { get; init; } = "";
    public string Error { get; init; } = "";
}
