/*
 * Maps the Display Brightness setting to display_brightness as a nullable integer property.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Display settings.
/// </summary>
public record DisplaySchema
{
    [JsonPropertyName("display_brightness")]
    [SettingName(Name = "Display Brightness")]
    public BaseIntProperty? DisplayBrightness { get; init; }
}
