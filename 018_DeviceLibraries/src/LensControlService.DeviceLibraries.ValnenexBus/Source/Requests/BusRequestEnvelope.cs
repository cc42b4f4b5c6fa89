using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// What every request to the PolyBus library carries: the method, an id that its response repeats, the device (none
/// for library-wide requests) and the resource.
/// </summary>
public abstract record BusRequestEnvelope
{
    [JsonPropertyName("method")] public string Method { get; init; } = "";
    [JsonPropertyName("request_id")] public int RequestId { get; init; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; init; }
    [JsonPropertyName("resource_id")] public string ResourceId { get; init; } = "";
}
