using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents an action-only setting (e.g. "Delete All Paired Devices") that can be set but has no value to read.
/// </summary>
/// <remarks>
/// The setting is read as a setting without a value, and a set request is not verified by reading the setting back.
/// </remarks>
internal sealed class WriteOnlySettingConfig : SettingConfigBase
{
    /// <summary>
    /// Sets go through the shared device operations, which can read a setting back; this config
    /// turns that off.
    /// </summary>
    private readonly IDeviceOperations deviceOperations;

    public WriteOnlySettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <summary>
    /// Nothing is read from the device: the answer holds only the name, so the setting is listed
    /// with no value.
    /// </summary>
    public override Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        => Task.FromResult<Setting?>(new Setting { Name = this.SettingName });

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, System.Threading.CancellationToken cancellationToken)
    {
        // A setting with no value cannot be read back, so verification is skipped. The result is
        // true whenever the call returns without throwing.
        await deviceOperations.SetSettingAsync(data with { SkipVerification = true }, cancellationToken);
        return true;
    }
}
