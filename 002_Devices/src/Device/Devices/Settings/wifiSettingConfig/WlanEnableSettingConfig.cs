/*
 * Disables the Wi-Fi settings while the WLAN Enable setting reads false. When the setting list is
 * built, each setting in WlanSettings is marked not enabled and given a status saying its
 * enablement hangs on another setting. When the setting changes, the base class's
 * ChangeChildSettingsEnablementAsync gets the same list. WlanCapabilitySettingConfig reads
 * WlanSettings too, to hide these settings.
 */
using LensControlService.Devices.Device;
using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "WLAN Enable" setting: the device's Wi-Fi settings can be changed only while WLAN is enabled.
/// </summary>
internal sealed class WlanEnableSettingConfig(string settingName) : SettingConfigBase(settingName)
{
    /// <summary>
    /// The device's Wi-Fi settings.
    /// </summary>
    internal static readonly List<string> WlanSettings =
    [
        SettingsConstants.WlanStaMacSettingName,
        SettingsConstants.WlanApMacSettingName,
        SettingsConstants.WlanStaIpSettingName,
        SettingsConstants.WlanModeSettingName,
        SettingsConstants.DockSsidSettingName,
        SettingsConstants.RouterSsidSettingName,
        SettingsConstants.WifiSettingName,
        SettingsConstants.WifiAvailableSSIDInfoSettingName,
        SettingsConstants.WifiStatusSettingName,
        SettingsConstants.WifiClearSettingName,
        SettingsConstants.WifiRouterConnectSettingName,
        SettingsConstants.WifiClientCertificateValueSettingName
    ];

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // The ?. together with != false returns early when the setting is missing, its bool value
        // is null, or it is true, so only an explicit false disables the children.
        if (existingSettings.FirstOrDefault(s => s.Name == SettingName)?.ValueBool != false)
        {
            return;
        }

        foreach (var setting in existingSettings.Where(s => WlanSettings.Contains(s.Name)))
        {
            setting.Meta.Enabled = false;
            // Union keeps the status from being added twice when the list is updated again.
            setting.Meta.Statuses = setting.Meta.Statuses.Union([SettingStatus.EnabledTiedToAnotherSetting]);
        }
    }

    public override Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device) =>
        ChangeChildSettingsEnablementAsync(changedSetting, device, WlanSettings);
}
