using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Class that represents setting with stub implementation. This setting is used on
    /// platforms that allows user to manage favorites on device front panel, so integrations
    /// created by third party developers should not use and rely on this setting. Instead
    /// Partner integration Favorites API should be used by them.
    /// </summary>
    internal sealed class FavoritesSettingConfig : SettingConfigBase
    {
        public FavoritesSettingConfig(string settingName) : base(settingName)
        {
        }

        /// <summary>
        /// Always reports success without contacting the device, so a write to this setting is
        /// accepted even though nothing on the device changes.
        /// </summary>
        public override Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            return Task.FromResult<bool?>(true);
        }
    }
}
