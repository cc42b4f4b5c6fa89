using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A link that the cloud draws from a device to another entity, such as the other earbud or the charge case.
/// </summary>
public record Connection
{
    public Connection()
    {
    }

    public Connection(Connection other)
    {
        From = other.From;
        To = other.To;
        TargetEntityType = other.TargetEntityType;
        Connected = other.Connected;
        Type = other.Type;
    }

    [JsonPropertyName("from")]
    public string? From { get; init; }

    [JsonPropertyName("to")]
    public string? To { get; init; }

    [JsonPropertyName("target_entity_type")]
    public string? TargetEntityType { get; init; }

    [JsonPropertyName("connected")]
    public bool Connected { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }
}
