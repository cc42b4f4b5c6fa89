using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// A request for one named setting or firmware operation of a device.
/// </summary>
public sealed record BusGetSettingRequest : BusRequestEnvelope
{
    [JsonPropertyName("params")] public BusGetSettingParams Params { get; init; } = new();
}
