using System.Collections.Generic;
using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Base of the Anti Startle configs. A device with both the standard ('Anti Startle') and the enhanced ('Anti-Startle')
/// on/off setting shows them as one combined 'Anti Startle 2' setting with the values Off, Standard and Enhanced.
/// </summary>
internal abstract class AntiStartleSettingsConfigBase(string settingName) : SettingConfigBase(settingName)
{
    /// <summary>
    /// The values of the standard and the enhanced setting for each value of the combined setting.
    /// </summary>
    protected static readonly Dictionary<string, (bool StandardValue, bool EnhancedValue)> AntiStartleCombinedToRealSettingMap = new()
    {
        [SettingsConstants.AntiStartleCombinedOffValue] = (false, false),
        [SettingsConstants.AntiStartleCombinedStandardValue] = (true, false),
        [SettingsConstants.AntiStartleCombinedEnhancedValue] = (true, true)
    };

    /// <summary>
    /// The combined setting of the standard and the enhanced setting: Enhanced while the enhanced one is on, else
    /// Standard while the standard one is on, else Off. Null when the device lacks either setting.
    /// </summary>
    protected static Setting? CreateCombinedAntiStartleSetting(Setting? standardSetting, Setting? enhancedSetting)
    {
        if (standardSetting is null || enhancedSetting is null)
        {
            return null;
        }

        var value = standardSetting.Empty && enhancedSetting.Empty ? null
            : IsOn(enhancedSetting) ? SettingsConstants.AntiStartleCombinedEnhancedValue
            : IsOn(standardSetting) ? SettingsConstants.AntiStartleCombinedStandardValue
            : SettingsConstants.AntiStartleCombinedOffValue;

        return new Setting
        {
            Name = SettingsConstants.AntiStartleCombinedSettingName,
            Value = value,
            ValueEnum = value,
            Meta = new BusListSettingsMetadata
            {
                Type = SettingsConstants.EnumSettingType,
                PossibleValues = [.. AntiStartleCombinedToRealSettingMap.Keys],
                Enabled = standardSetting.Meta.Enabled && enhancedSetting.Meta.Enabled
            }
        };
    }

    private static bool IsOn(Setting setting) =>
        setting.ValueBool ?? (bool.TryParse(setting.Value?.ToString(), out var isOn) && isOn);
}
