using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The data of an entity in the cloud's entity schema (Zoo).
/// </summary>
public record Data
{
    [JsonPropertyName("com")]
    public Com Com { get; init; } = new();
}
