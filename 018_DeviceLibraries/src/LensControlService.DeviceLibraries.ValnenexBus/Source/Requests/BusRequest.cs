using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// A request to the PolyBus library with general parameters.
/// </summary>
public sealed record BusRequest : BusRequestEnvelope
{
    [JsonPropertyName("params")] public BusRequestParams? Params { get; init; }
}
