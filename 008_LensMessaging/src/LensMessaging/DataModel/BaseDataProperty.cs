using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A generic LAMA Property whose value is text.
/// </summary>
public record BaseDataProperty
{
    [JsonPropertyName("_data")]
    public PropertyData? Data { get; init; }
}
