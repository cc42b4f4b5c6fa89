/*
 * Holds one device's favorite state: its current value and choices, setting defaults and the
 * settings saved per favorite. DeviceId and DefaultSettings are init-only.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Favorites;

public record FavoriteEntry
{
    public required string          DeviceId         { get; init; }
    public required string          Value            { get; set; }
    public required List<string>    PossibleValues   { get; set; }
    public required List<SettingDefaultValue> DefaultSettings { get; init; }
    public required List<FavoriteSettings> FavoriteSettings { get; set; }
}
