using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The value of a LAMA property with whether it can be read and changed, and the values it accepts.
/// </summary>
public record PropertyData<T>
{
    [JsonPropertyName("value")]
    public T? Value { get; init; }

    [JsonPropertyName("mutable")]
    public bool Mutable { get; init; }

    [JsonPropertyName("readable")]
    public bool Readable { get; init; }

    [JsonPropertyName("constraints")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConstraintsData? Constraints { get; init; }
}
