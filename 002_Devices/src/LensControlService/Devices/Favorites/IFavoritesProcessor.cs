/*
 * Contract for favorites kept per device ID: the whole list is loaded and saved at once, while
 * single entries are fetched or created, updated, given or stripped of a profile, reset or
 * deleted, each call async and cancellable.
 */
using LensControlService.ValnenexDeviceApi;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Favorites
{
    public interface IFavoritesProcessor
    {
        Task<List<FavoriteEntry>> LoadFavoritesAsync(CancellationToken cancellationToken);
        Task SaveFavoritesAsync(List<FavoriteEntry> favoritesList, CancellationToken cancellationToken);

        /// <summary>
        /// The defaults list travels with the device ID, so an entry can be built when none exists.
        /// </summary>
        Task<FavoriteEntry> GetOrCreateFavoriteAsync(string deviceId, List<Setting> defaultsettings, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike most members, the cancellation token sits before the extra arguments, the
        /// attached camera map and forceApply, which defaults to false.
        /// </summary>
        Task<FavoriteEntry> UpdateFavoriteAsync(string deviceId, string newValue, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices, bool forceApply = false);
        Task<FavoriteEntry> CreateFavoriteProfileAsync(string deviceId, string newValue, CancellationToken cancellationToken);
        Task<FavoriteEntry> EditFavoriteProfileAsync(string deviceId, string newValue, CancellationToken cancellationToken);
        Task<FavoriteEntry> RemoveFavoriteProfileAsync(string deviceId, CancellationToken cancellationToken);
        /// <summary>
        /// Reset takes the attached camera map too, after the cancellation token.
        /// </summary>
        Task<FavoriteEntry> ResetFavoriteAsync(string deviceId, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices);
        /// <summary>
        /// Stores one setting value with its auto mode flag and returns no entry.
        /// </summary>
        Task SaveFavoriteSettingAsync(string deviceId, string settingName, string settingValue, bool autoMode, CancellationToken cancellationToken);
        Task DeleteFavoriteAsync(string deviceId, CancellationToken cancellationToken);
    }
}
