using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The camera's perimeter: how far it frames people.
/// </summary>
public record ValnenexPerimeter
{
    [JsonPropertyName("enabled")]
    [SettingName(Name = "Perimeter Enabled")]
    public BaseStringProperty? Enabled { get; init; }

    [JsonPropertyName("distance")]
    [SettingName(Name = "Perimeter Distance")]
    public BaseStringProperty? Distance { get; init; }
}
