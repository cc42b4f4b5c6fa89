/*
 * Presents the device's "Transparency Mode" setting under this config's own name; "Transparency
 * Mode Active" is passed to the shared ANC/transparency base. A read fetches the raw setting and
 * tries the base class's bool conversion with "Environment" and "Off". It then hands whether that
 * conversion returned null to the base class's advanced-mode switch and returns what the switch
 * produces. A write retargets the request to "Transparency Mode", then asks the base class to
 * update the ANC transparency state. It returns true once both awaits complete.
 */
using System;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    internal sealed class TransparencyModeAdvancedSettingConfig : SettingConfigInheritanceBases.AncTransparencySettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public TransparencyModeAdvancedSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Transparency Mode Active")
        {

            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode");
            var boolSetting = await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, false, "Environment", "Off");

            return await TrySwitchingToAdvancedModeAsync(existingSetting, device, boolSetting == null);
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, Device.IAttachedDevice device, System.Threading.CancellationToken cancellationToken)
        {
            // The with expression copies the request and changes only its name. The original
            // request, still carrying this config's name, is what the state update receives.
            var newData = data with { SettingName = "Transparency Mode" };
            await deviceOperations.SetSettingAsync(newData, cancellationToken);
            await TrySettingAncTransparencyStateSetting(data, cancellationToken);

            return true;
        }
    }
}
