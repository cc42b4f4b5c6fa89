/*
 * Handles the "Transparency Mode" enum setting itself and derives companion settings from it. When
 * a full settings list is built or a change arrives, it adds or raises either a bool form of the
 * value ("Environment"/"Off") or, when that conversion returns null, an advanced-mode form. Reads
 * return the device setting unchanged. The change handler also reads "ANC Transparency State" and
 * "ANC Mode" from the device, so a change can raise two derived settings at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    internal sealed class TransparencyModeSettingConfig : SettingConfigInheritanceBases.AncTransparencySettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public TransparencyModeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Transparency Mode Active")
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);

            var boolSetting = await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, false, "Environment", "Off");
            _ = await TrySwitchingToAdvancedModeAsync(existingSetting, device, boolSetting == null);

            return existingSetting;
        }

        /// <summary>
        /// Nothing is added when no setting with this config's name is in the list. FirstOrDefault
        /// finishes enumerating before Add runs, so adding to existingSettings here does not
        /// disturb the search.
        /// </summary>
        public override async Task UpdateSettingListAsync(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var anncTransparencyModeActiveSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            if (anncTransparencyModeActiveSetting != null)
            {
                var boolEnumSetting = await TryConvertValueEnumToBoolInSettingAsync(anncTransparencyModeActiveSetting, device, false, "Environment", "Off");
                if (boolEnumSetting != null)
                {
                    existingSettings.Add(boolEnumSetting);
                }
                else
                {
                    var advancedSetting = await TrySwitchingToAdvancedModeAsync(anncTransparencyModeActiveSetting, device, true);
                    if (advancedSetting != null)
                    {
                        existingSettings.Add(advancedSetting);
                    }
                }
            }
        }

        /// <summary>
        /// The changed setting is returned unchanged on every path; derived settings only go out
        /// through InvokeSettingChanged.
        /// </summary>
        public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, Device.IAttachedDevice device)
        {
            var boolEnumSetting = await TryConvertValueEnumToBoolInSettingAsync(changedSetting, device, false, "Environment", "Off");
            if (boolEnumSetting != null)
            {
                this.InvokeSettingChanged(boolEnumSetting);
            }
            else
            {
                var ancTransparencyStateSetting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State");

                // If the state setting is null, the null-conditional passes a null ValueEnum to
                // the switch.
                var advancedSetting = this.TrySwitchingToAdvancedMode(changedSetting, ancTransparencyStateSetting?.ValueEnum, null, true);

                var ancModeActiveSetting =
                    await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode");

                var advancedConvertedSetting = this.TrySwitchingToAdvancedMode(ancModeActiveSetting, ancTransparencyStateSetting?.ValueEnum, "Anc Mode Active", true);

                // Both derived settings are raised only when both are non-null, with the ANC Mode
                // form first; if either is null, neither is raised.
                if (advancedSetting != null && advancedConvertedSetting != null)
                {
                    this.InvokeSettingChanged(advancedConvertedSetting);
                    this.InvokeSettingChanged(advancedSetting);
                }
            }

            return changedSetting;
        }
    }
}
