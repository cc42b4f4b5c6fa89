/*
 * Once the settings list contains "Ear Cushion Type", reads that setting from the device, converts
 * it and stores the cushion type on the attached device, then raises it to observers.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

#nullable enable

namespace LensControlService.Devices.Settings
{
    internal sealed class EarCushionSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        /// <summary>
        /// Set only after the read and the event complete; if GetSettingAsync throws, the flag
        /// stays false and the next list update tries again.
        /// </summary>
        private bool wasCushionSettingSentOnce;

        public EarCushionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // The flag belongs to this config instance, so after one successful read later list
            // updates skip the query for any device this instance serves.
            if (existingSettings.Any(sett => sett.Name == "Ear Cushion Type") && !wasCushionSettingSentOnce)
            {
                var earCushionSetting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Ear Cushion Type", CancellationToken.None);
                device.EarCushionType = Utilities.Device.EarCushionTypeExtensions.ToEarCushionType(earCushionSetting.ValueEnum);
                InvokeSettingChanged(earCushionSetting);

                // send only once, because it's inside settings only once, and it doesn't change after it's ready
                wasCushionSettingSentOnce = true;
            }
        }
    }
}
