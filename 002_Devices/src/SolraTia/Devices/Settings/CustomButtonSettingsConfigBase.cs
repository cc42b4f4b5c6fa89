using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Base of the configs for the device's "Custom Button" setting. When it offers "Microsoft Teams", the legacy API sees it
/// as two virtual settings: "Custom Button Provider" (Microsoft Teams or Other Providers) and "Custom Button Behavior"
/// (the button's other values).
/// </summary>
internal abstract class CustomButtonSettingsConfigBase(string settingName) : SettingConfigBase(settingName)
{
    /// <summary>
    /// The "Custom Button Provider" setting: "Microsoft Teams" while the button is set to it, otherwise "Other Providers".
    /// </summary>
    protected Setting CreateVirtualSettingForProvidersOnly(Setting customButtonSetting)
    {
        var value = customButtonSetting.ValueEnum is null || customButtonSetting.ValueEnum == SettingsConstants.CustomButtonMicrosoftTeamsValue
            ? customButtonSetting.ValueEnum
            : SettingsConstants.CustomButtonOtherProvidersValue;
        List<string> possibleValues = customButtonSetting.Meta.PossibleValues.Count > 1
            ? [SettingsConstants.CustomButtonMicrosoftTeamsValue, SettingsConstants.CustomButtonOtherProvidersValue]
            : [SettingsConstants.CustomButtonMicrosoftTeamsValue];
        return CreateVirtualSetting(customButtonSetting, SettingsConstants.CustomButtonProviderSettingName, value, possibleValues);
    }

    /// <summary>
    /// The "Custom Button Behavior" setting: the button's values other than "Microsoft Teams"; no value while the button is set to it.
    /// </summary>
    protected Setting CreateVirtualSettingForBehaviorOnly(Setting customButtonSetting)
    {
        var value = customButtonSetting.ValueEnum == SettingsConstants.CustomButtonMicrosoftTeamsValue ? null : customButtonSetting.ValueEnum;
        return CreateVirtualSetting(customButtonSetting, SettingsConstants.CustomButtonBehaviorSettingName, value,
            [.. customButtonSetting.Meta.PossibleValues.Where(v => v != SettingsConstants.CustomButtonMicrosoftTeamsValue)]);
    }

    private static Setting CreateVirtualSetting(Setting customButtonSetting, string name, string? value, List<string> possibleValues) =>
        customButtonSetting with
        {
            Name = name,
            Value = value,
            ValueEnum = value,
            Meta = customButtonSetting.Meta with { PossibleValues = possibleValues, Visible = true }
        };
}
