using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// What kind of link a <see cref="Connection"/> is.
/// </summary>
public record DeviceConnectionStats
{
    [JsonPropertyName("type")]
    public string? Type { get; init; }
}
