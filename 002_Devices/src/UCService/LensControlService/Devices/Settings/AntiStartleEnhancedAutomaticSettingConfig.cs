using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the 'Enhanced' Anti Startle setting. If a standard setting is present then this setting isn't sent.
/// When changed the combined setting value is sent if available.
/// </summary>
internal sealed class AntiStartleEnhancedSettingConfig(string settingName, IDeviceOperations deviceOperations) : AntiStartleSettingsConfigBase(settingName)
{
    /// <summary>
    /// The enhanced value is read outside the try, so a failure here reaches the caller. Only the
    /// standard read is allowed to fail.
    /// </summary>
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var enhancedSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, CancellationToken.None);
        try
        {
            // If there's a legacy (standard) setting present then don't send this setting value.
            var standardSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);
            if (standardSetting is not null && enhancedSetting is not null)
            {
                // When both settings exist, this one is hidden so that only the combined setting
                // is reported.
                return null;
            }
        }
        catch
        {
            // Ignore errors here, the enhanced setting value is sent.
        }

        return enhancedSetting;
    }

    /// <summary>
    /// The standard value is read by PrimaryConnectionBusDeviceId, not by the changed setting's
    /// device. It is then merged with the changed enhanced value.
    /// </summary>
    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            var antiStartleSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti Startle", CancellationToken.None);
            var combinedSetting = CreateCombinedAntiStartleSetting(antiStartleSetting, changedSetting);
            if (combinedSetting is not null)
            {
                return combinedSetting;
            }
        }
        catch
        {
            // Interpret exceptions as we're using a device where there's no combined setting.
        }

        // This is reached when the standard read throws or no combined setting results.
        return base.OnSettingChanged(changedSetting, device);
    }
}
