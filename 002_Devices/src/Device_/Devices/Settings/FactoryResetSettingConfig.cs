using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

#nullable enable

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Config that represents reset setting for lens.
    /// Its name is identical to the related setting of kona camera.
    /// This setting is queryable only when camera is in identity/connected state.
    /// </summary>
    internal sealed class FactoryResetSettingConfig : DependentCameraBasicSettingConfigBase
    {
        private const string AdminRestoreDefaultsPrefix = "Admin ";

        private readonly IDeviceOperations deviceOperations;

        public FactoryResetSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
        {
            // For example, when "Simple Password Value" is readable, "Factory Reset" entries
            // become "Admin Restore Defaults"; otherwise they become "Restore Defaults".
            this.RenamedSettingName = $"{AdminRestoreDefaultsPrefix}Restore Defaults";
            this.DefaultCameraSettingName = "Restore Defaults";
            this.DependentSettingName = "Simple Password Value";
            this.deviceOperations = deviceOperations;
            this.OriginalCameraSettingName = "Factory Reset";
        }
    }
}
