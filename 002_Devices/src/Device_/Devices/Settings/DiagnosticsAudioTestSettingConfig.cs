/*
 * Reports a diagnostics audio test setting whose value is always true, built without querying the
 * device. Camera devices only also get a name-only entry for it in the settings list.
 */
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

#nullable enable

namespace LensControlService.Devices.Settings
{
    internal sealed class DiagnosticsAudioTestSettingConfig : SettingConfigBase
    {
        public DiagnosticsAudioTestSettingConfig(string settingName) : base(settingName) { }

        public override Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            Setting setting = new Setting
            {
                Name = this.SettingName,
                Value = true,
            };
            return Task.FromResult<Setting?>(setting);
        }

        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Non-camera devices get no entry, and the entry added here carries only the name,
            // with no value or metadata.
            if(device.DeviceType == DeviceType.Camera)
            {
                existingSettings.Add(new Setting { Name = this.SettingName });
            }
        }
    }
}
