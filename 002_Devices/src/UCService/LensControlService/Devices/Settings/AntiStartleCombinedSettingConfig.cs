/*
 * Presents the two Anti Startle device settings, one named with a space and one with a hyphen, as
 * a single setting, and splits writes to it back into the two. Reads fetch or look up both
 * underlying settings and pass them to the base class's CreateCombinedAntiStartleSetting. Writes
 * look the incoming value up in AntiStartleCombinedToRealSettingMap and send one request per
 * underlying setting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the 'combined' Anti Startle setting. Merges the 'Anti Startle' and 'Anti-Startle' device settings into one setting.
/// </summary>
internal sealed class AntiStartleCombinedSettingConfig(string settingName, IDeviceOperations deviceOperations) : AntiStartleSettingsConfigBase(settingName)
{
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The two names differ only by a space versus a hyphen, so each string must match the
        // device's setting name exactly.
        var standardSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);
        var enhancedSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);
        return CreateCombinedAntiStartleSetting(standardSetting, enhancedSetting);
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // SingleOrDefault yields null when a name is absent and throws if the list holds the same
        // name twice.
        var standardSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti Startle");
        var enhancedSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti-Startle");
        var combinedSetting = CreateCombinedAntiStartleSetting(standardSetting, enhancedSetting);

        // Remove the existing and add the combined setting
        if (combinedSetting is not null && standardSetting is not null && enhancedSetting is not null)
        {
            // The list is rewritten only when both originals exist and a combined setting was
            // built; otherwise it is left as it was, so either original still appears on its own.
            existingSettings.Add(combinedSetting);
            existingSettings.Remove(standardSetting);
            existingSettings.Remove(enhancedSetting);
        }
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        string? source = data.SettingValue?.ToString();
        // Null or empty values, and values not found in the map, return false without sending
        // anything to the device.
        if (!string.IsNullOrEmpty(source) && AntiStartleCombinedToRealSettingMap.TryGetValue(source, out var realSettingsValues))
        {
            // The with expression copies the request record, keeping its device path and other
            // fields and swapping only the name and value.
            var antiStartleRequest = data with
            {
                SettingName = "Anti Startle",
                SettingValue = realSettingsValues.StandardValue
            };

            var antiStartleItRequest = data with
            {
                SettingName = "Anti-Startle",
                SettingValue = realSettingsValues.EnhancedValue
            };

            // The standard value is written before the enhanced one; if the first call throws, the
            // second is never sent.
            await deviceOperations.SetSettingAsync(antiStartleRequest, cancellationToken);
            await deviceOperations.SetSettingAsync(antiStartleItRequest, cancellationToken);
            return true;
        }

        return false;
    }
}
