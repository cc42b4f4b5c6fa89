using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

#nullable enable

namespace LensControlService.Devices.Settings
{
    // Camera settings handling of scenarios when device has camera attached after it starts sending
    // it's serial number.
    // Each Lens derived from the base class specifies names of Lens supported setting that
    // may be renamed, for example
    // - Lens CodeCharacter Setting
    // - Lens Factory Reset Setting
    // We distinguish cases when camera is attached or detached or was not recognized by FW or was not recognized be service.
    // For each one of the cases service needs different logic to handle renaming of setting for Lens API clients.
    // Each SettingsConfig inheriting from this class should inherit from classes that implement supportedility for particular subfeature.

    internal class DependentCameraBasicSettingConfigBase : DependentCameraSettingConfigBase
    {
        public DependentCameraBasicSettingConfigBase(string settingName, IDeviceOperations deviceOperations)
            : base(settingName, deviceOperations)
        {
            SettingName = settingName;
        }

        /// <summary>
        /// Applies only to camera devices whose list contains the original entry. That entry is
        /// swapped for RenamedSettingName when DependentSettingName is present, and for
        /// DefaultCameraSettingName otherwise.
        /// </summary>
        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            if (!existingSettings.Exists(x => x.Name == OriginalCameraSettingName))
            {
                return;
            }

            if (device.DeviceType != DeviceType.Camera)
            {
                return;
            }

            if (existingSettings.Exists(x => x.Name == DependentSettingName))
            {
                ReplaceMetadataSetting(existingSettings, RenamedSettingName);
            }
            else
            {
                ReplaceMetadataSetting(existingSettings, DefaultCameraSettingName);
            }
        }

        private void ReplaceMetadataSetting(List<Setting> existingSettings, string newSettingName)
        {
            Setting? metadataSetting = existingSettings.FirstOrDefault(x => x.Name == OriginalCameraSettingName);
            // Only the value is carried over, and the original metadata is not. If no original
            // entry exists, the value is null.
            Setting newSetting = new Setting
            {
                Name = newSettingName,
                Value = metadataSetting?.Value,
            };
            // Every entry with the original name is removed but only one replacement is added, and
            // it goes at the end of the list, so list order changes.
            existingSettings.RemoveAll(x => x.Name == OriginalCameraSettingName);
            existingSettings.Add(newSetting);
        }
    }
}
