using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// A generic LAMA Property that contains a string value.
    /// </summary>
    public record BaseStringProperty
    {
        /// <summary>
        /// Null when "_data" is missing; the conversion below then yields null instead of throwing.
        /// </summary>
        [JsonPropertyName("_data")]
        public PropertyData<string>? Data { get; init; }

        /// <summary>The property's value, as a device policy reads it.</summary>
        public static implicit operator string?(BaseStringProperty? property) => property?.Data?.Value;
    }

    /// <summary>
    /// A generic LAMA Property that contains an int value.
    /// </summary>
    public record BaseIntProperty
    {
        /// <summary>
        /// int? keeps a present but empty value apart from 0.
        /// </summary>
        [JsonPropertyName("_data")]
        public PropertyData<int?>? Data { get; init; }
    }
}
