using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// An update of an entity's settings in the cloud's entity schema (Zoo).
/// </summary>
public record DeviceZooEntityUpdateData
{
    [JsonPropertyName("entity_id")]
    public string EntityId { get; init; } = "";

    [JsonPropertyName("data")]
    public Data Data { get; init; } = new();
}
