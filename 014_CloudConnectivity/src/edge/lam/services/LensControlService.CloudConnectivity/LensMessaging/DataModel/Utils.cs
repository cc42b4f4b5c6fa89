using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// A generic LAMA Property that contains a string value.
    /// </summary>
    public record BaseStringProperty
    {
        [JsonPropertyName("_data")]
        public PropertyData<string>? Data { get; init; }
    }

    /// <summary>
    /// A generic LAMA Property that contains an int value.
    /// </summary>
    public record BaseIntProperty
    {
        [JsonPropertyName("_data")]
        public PropertyData<int?>? Data { get; init; }
    }
}
