using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A request to change a setting of the device at <see cref="Path"/>: a value, the fields of a compound value, or
/// the setting's automatic mode. A verified request is read back until the device shows the new value.
/// </summary>
public sealed record DeviceSettingRequestData
{
    public string Path { get; init; } = "";
    public DeviceType DeviceType { get; init; }
    public string SettingName { get; init; } = "";
    public object? SettingValue { get; init; }
    public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; init; }
    public bool AutoMode { get; init; }
    public bool SkipVerification { get; init; }
}
