using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// User Invite API class for user management to allow this device to become the owner of another device.
/// </summary>
public record UserInvite
{
    public string Id { get; init; }

    public string Email { get; init; }
    /// <summary>
    /// Snake_case fields are mapped by explicit names, while Id and Email rely on the serializer's
    /// default naming.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    [JsonPropertyName("resource_type")]
    public string? ResourceType { get; init; }

    [JsonPropertyName("resource_id")]
    public string? ResourceId { get; init; }

    [JsonPropertyName("role_name")]
    public string? RoleName { get; init; }

    [JsonPropertyName("invited_by_accessor_id")]
    public string? InvitedByAccessorId { get; init; }

    [JsonPropertyName("invited_by_email")]
    public string? InvitedByEmail { get; init; }

    [JsonPropertyName("tenant_name")]
    public string? TenantName { get; init; }

    /// <summary>
    /// Nullable, so it stays null when the JSON value is null or absent.
    /// </summary>
    [JsonPropertyName("accepted_at")]
    public DateTime? AcceptedAt { get; init; }
}
