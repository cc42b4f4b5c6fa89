using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// A request to change a setting of a device.
/// </summary>
public sealed record BusSetSettingRequest : BusRequestEnvelope
{
    [JsonPropertyName("params")] public BusSetSettingParams Params { get; init; } = new();
}
