using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The vendor namespaces of an entity's data; "valnenex" holds the device and application settings.
/// </summary>
public record Com
{
    [JsonPropertyName("valnenex")]
    public Valnenex? Valnenex { get; init; }

    [JsonPropertyName("poly")]
    public Poly? Poly { get; init; }
}
