using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the 'Standard' Anti Startle setting. If a enhanced setting is present then this setting isn't sent.
/// When changed the combined setting value is sent if available.
/// </summary>
internal sealed class AntiStartleStandardSettingConfig(string settingName, IDeviceOperations deviceOperations) : AntiStartleSettingsConfigBase(settingName)
{
    /// <summary>
    /// The standard value is read outside the try, so a failure here reaches the caller. Only the
    /// enhanced read is allowed to fail.
    /// </summary>
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var standardSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, CancellationToken.None);
        try
        {
            // If the enhanced setting is also present then don't send this setting value.
            var enhancedSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);
            if (standardSetting is not null && enhancedSetting is not null)
            {
                // Don't include the standard setting value.
                return null;
            }
        }
        catch
        {
            // Interpret exceptions as we're using a device where there's no combined or enhanced setting. Send the standard setting value.
        }

        return standardSetting;
    }

    /// <summary>
    /// The argument order matches the combined config: the changed standard value goes first, the
    /// enhanced value read from the device second.
    /// </summary>
    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            var antiStartleEnhancedSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti-Startle", CancellationToken.None);
            var combinedSetting = CreateCombinedAntiStartleSetting(changedSetting, antiStartleEnhancedSetting);
            if (combinedSetting is not null)
            {
                return combinedSetting;
            }
        }
        catch
        {
            // Interpret exceptions as we're using a device where there's no combined or enhanced setting.
        }

        // This is reached when the enhanced read throws or no combined setting results.
        return base.OnSettingChanged(changedSetting, device);
    }
}
