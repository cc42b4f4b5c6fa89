using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    internal sealed class FirmwareVersionSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// Holds the last value written through SetAsync. Only the change event uses it; GetAsync
        /// reads device.FirmwareVersion instead.
        /// </summary>
        private string? value;

        private readonly IDeviceOperations deviceOperations;

        public FirmwareVersionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            // Returns null rather than a setting when the version is unknown. An empty string also
            // counts as unknown.
            if (string.IsNullOrEmpty(device.FirmwareVersion))
            {
                return null;
            }

            return new Setting
            {
                Name = this.SettingName,
                Value = device.FirmwareVersion,
                ValueString = device.FirmwareVersion
            };
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // A value that is not a string, such as a number, becomes null here and is rejected.
            this.value = data.SettingValue as string;
            if (this.value == null)
            {
                return false;
            }

            // We need to invoke setting change on Task, otherwise property update request would be blocked
            await Task.Run(() => InvokeSettingChanged(CreateFirmwareVersionSetting()), cancellationToken);
            return true;
        }
        public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
        {
            // All this request is actually doing is a health check - if we don't get a response, device will be disconnected, so we can ignore return value.
            // NOTE - if language selection ever becomes something we want to subscribe to, we should change this so that it doesn't class with that setting.
            try
            {
                // Any response is republished as a setting change. Any failure is swallowed, and
                // changedSetting is always returned unchanged.
                InvokeSettingChanged(await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Language Selection", CancellationToken.None));
            }
            catch { }
            return changedSetting;
        }
        private Setting CreateFirmwareVersionSetting()
        {
            return new Setting
            {
                Name = this.SettingName,
                Value = this.value,
                ValueString = this.value
            };
        }
    }
}
