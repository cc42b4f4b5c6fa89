using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A setting's name and what it allows.
/// </summary>
public record SettingMetadata
{
    public string Name { get; init; } = "";
    public BusListSettingsMetadata Meta { get; init; } = new();
}
