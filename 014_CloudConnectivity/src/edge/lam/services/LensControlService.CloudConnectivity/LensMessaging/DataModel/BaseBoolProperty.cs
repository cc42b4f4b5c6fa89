using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A generic LAMA Property that contains a bool value.
/// </summary>
public record BaseBoolProperty
{
    [JsonPropertyName("_data")]
    public PropertyData<bool?>? Data { get; init; }
}
