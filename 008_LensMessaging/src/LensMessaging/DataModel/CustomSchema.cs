/*
 * Maps the Equalizer setting to the equalizer JSON property as a nullable text value.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Custom sound settings.
/// </summary>
public record CustomSchema
{
    [JsonPropertyName("equalizer")]
    [SettingName(Name = "Equalizer")]
    public BaseStringProperty? Equalizer { get; init; }
}
