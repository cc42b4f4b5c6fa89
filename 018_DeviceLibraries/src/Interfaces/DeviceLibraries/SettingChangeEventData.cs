using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A setting that changed on the device at <see cref="Path"/>.
/// </summary>
public sealed record SettingChangeEventData
{
    public string Path { get; init; } = "";
    public Setting Setting { get; init; } = new();
}
