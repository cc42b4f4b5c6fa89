using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The cloud's answer to rejecting an invitation.
/// </summary>
public record TenantAccessorDeclineUserInviteResponse
{
    [JsonPropertyName("rejectUserInvite")]
    public UserInviteData? UserInviteData { get; init; }
}
