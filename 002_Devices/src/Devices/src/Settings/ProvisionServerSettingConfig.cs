using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles setting the provision server then verifying at the end instead of during the set.
/// We cannot be the lens control service after this set occurs, so we need to do a "lazy" verification at the end.
/// </summary>
internal sealed class ProvisionServerSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    public ProvisionServerSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, System.Threading.CancellationToken cancellationToken)
    {
        // Verification is skipped because it cannot be done after this set. Exceptions from the
        // set propagate; otherwise true is returned.
        await deviceOperations.SetSettingAsync(data with { SkipVerification = true }, cancellationToken);
        return true;
    }
}
