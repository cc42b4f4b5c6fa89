/*
 * Immutable record that maps a device ID and an original setting name to a renamed setting name.
 */
namespace LensControlService.Devices.Settings;

#nullable disable
public record SettingsNameMap
{
    public string DeviceId { get; init; } = "";
    public string OriginalSettingName { get; init; } = "";
    public string RenamedSettingName { get; init; } = "";
}
#nullable enable
