using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

#nullable enable

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// This setting is a stub for InstaDock Clear setting, that allows clearing InstaDock setting value
    /// after we process it. This is necessary for all InstaDock FWs version before 3.2.0.4362 was released.
    /// Now FW clears setting, but for compatibility purposes service support this and after FW update supports
    /// both ways. FW doesn't propagate this setting, so we don't add it to the service settings list.
    /// The setting configuration is is intentionally removed from the SettingConfiguration.cs file
    /// to prevent visible errors in API clients since it does not provide functional value; therefore it's omitted.
    /// </summary>
    internal sealed class InstaDockClearSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public InstaDockClearSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {            
            this.deviceOperations = deviceOperations;
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // The clear is written first, then "InstaDock Distance" is re-read so observers get
            // the value after clearing. An exception from either call propagates, so true is
            // returned only when both calls complete.
            await this.deviceOperations.SetSettingAsync(data, cancellationToken);
            var instaDockSettingChange = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "InstaDock Distance", cancellationToken);
            InvokeSettingChanged(instaDockSettingChange);
            return true;
        }
    }
}
