using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The cloud's answer to accepting an invitation.
/// </summary>
public record TenantAccessorAcceptUserInviteResponse
{
    [JsonPropertyName("acceptUserInvite")]
    public UserInviteData UserInviteData { get; init; } = new();
}
