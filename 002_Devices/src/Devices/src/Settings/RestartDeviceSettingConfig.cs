using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents an action-only setting that initiates a device reboot.
/// </summary>
/// <remarks>
/// This setting intentionally does not support reading its value from the device.
/// Its purpose is to expose a reboot action via the settings API.
/// Rebooting is initiated by calling <see cref="IAttachedDevice.Reboot"/>.
/// </remarks>
internal sealed class RestartDeviceSettingConfig : DependentCameraSettingConfigBase
{
    public RestartDeviceSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
    {
        // This matches RebootSettingConfig except for the base class and for
        // DefaultCameraSettingName being "Reboot".
        RenamedSettingName = "Restart Device";
        DefaultCameraSettingName = "Reboot";
        DependentSettingName = "Simple Password Value";
        OriginalCameraSettingName = "Reboot";
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, System.Threading.CancellationToken cancellationToken)
    {
        // The request data is ignored, and true is reported once Reboot returns.
        device.Reboot();
        return true;
    }
}
