using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The values that a LAMA property accepts.
/// </summary>
public record ConstraintsData
{
    [JsonPropertyName("options")]
    public IEnumerable<string> Options { get; init; } = [];
}
