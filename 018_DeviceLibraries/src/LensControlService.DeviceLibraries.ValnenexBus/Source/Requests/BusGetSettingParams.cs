using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// The name in a <see cref="BusGetSettingRequest"/>.
/// </summary>
public sealed record BusGetSettingParams
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
}
