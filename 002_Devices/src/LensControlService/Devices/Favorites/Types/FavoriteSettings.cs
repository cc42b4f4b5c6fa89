/*
 * Pairs a favorite name with its settings list. Both properties are init-only.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Favorites;

public record FavoriteSettings
{
    public required string   FavoriteName { get; init; }
    public required List<Setting> Settings { get; init; }
}
