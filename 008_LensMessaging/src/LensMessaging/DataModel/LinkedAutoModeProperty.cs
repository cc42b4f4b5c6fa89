using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A LAMA Property that tells whether a setting follows its automatic mode.
/// </summary>
public record LinkedAutoModeProperty
{
    [JsonPropertyName("_data")]
    public PropertyData<bool?>? Data { get; init; }
}
