using System.Text.Json.Serialization;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// The setting, its new value or compound value, or its automatic mode, of a <see cref="BusSetSettingRequest"/>.
/// </summary>
public sealed record BusSetSettingParams
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("auto_mode")] public bool AutoMode { get; init; }
    [JsonPropertyName("value")] public object? Value { get; init; }
    [JsonPropertyName("value_compound")] public IEnumerable<BusListSettingsValueCompound>? ValueCompound { get; init; }
}
