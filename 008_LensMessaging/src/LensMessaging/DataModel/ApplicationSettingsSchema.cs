using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Settings of the application.
/// </summary>
public record ApplicationSettingsSchema
{
    [JsonPropertyName("language")]
    public BaseStringProperty? Language { get; init; }
}
