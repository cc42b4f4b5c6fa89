using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents an action-only setting that restores the device's factory defaults.
/// </summary>
/// <remarks>
/// This setting intentionally does not support reading its value from the device.
/// Its purpose is to expose a restore defaults action via the settings API.
/// Restoring is initiated by setting the device's factory reset setting.
/// </remarks>
internal sealed class RestoreDefaultsSettingConfig : DependentCameraSettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private const string AdminRestoreDefaultsPrefix = "Admin ";

    public RestoreDefaultsSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
    {
        this.deviceOperations = deviceOperations;
        RenamedSettingName = "Admin Restore Defaults";
        DefaultCameraSettingName = "Restore Defaults";
        DependentSettingName = "Simple Password Value";
        OriginalCameraSettingName = "Reboot";
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // The request is redirected to "Factory Reset", and all its other fields are kept.
            await deviceOperations.SetSettingAsync(data with { SettingName = "Factory Reset" }, cancellationToken);
        }
        catch
        {
            // Any failure, including cancellation, is reported as false instead of being thrown.
            return false;
        }
        return true;
    }
}
