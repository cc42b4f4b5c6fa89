/*
 * Shows the device's "Transparency Mode" enum as a bool, using the base class's conversion with
 * "Environment" and "Off" as the two enum values. Reads fetch the enum setting and return the
 * converted result. Writes convert the bool back to the enum form first. If that conversion gives
 * null, nothing is written and the method returns false.
 */
using System;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    internal sealed class TransparencyModeBoolSettingConfig : SettingConfigInheritanceBases.AncTransparencySettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public TransparencyModeBoolSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Transparency Mode Active")
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode");

            return await TryConvertValueEnumToBoolInSettingAsync(setting, device, false, "Environment", "Off");
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, Device.IAttachedDevice device, System.Threading.CancellationToken cancellationToken)
        {
            bool boolValue;
            var newData = ConvertSettingBackFromBoolToEnumVersion(data, "Environment", "Off");

            if (newData != null)
            {
                await deviceOperations.SetSettingAsync(newData, cancellationToken);

                // bool.TryParse ignores case, so "True" and "true" both count as on and trigger
                // the ANC transparency state update. "False", null or unparseable text write only
                // the enum value and skip the update.
                if (data.SettingValue != null && bool.TryParse(data.SettingValue.ToString(), out boolValue) && boolValue)
                {
                    await TrySettingAncTransparencyStateSetting(data, cancellationToken);
                }               

                return true;
            }
            return false;
        }
    }
}
