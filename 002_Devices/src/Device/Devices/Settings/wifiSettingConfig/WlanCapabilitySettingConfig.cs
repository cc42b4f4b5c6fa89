using LensControlService.Devices.Device;
using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "WLAN Capability" setting: a device without Wi-Fi hardware does not show its WLAN settings.
/// </summary>
internal sealed class WlanCapabilitySettingConfig(string settingName) : SettingConfigBase(settingName)
{
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (existingSettings.FirstOrDefault(s => s.Name == SettingName)?.ValueBool != false)
        {
            return;
        }

        foreach (var setting in existingSettings.Where(s => s.Name == SettingsConstants.WlanEnableSettingName || WlanEnableSettingConfig.WlanSettings.Contains(s.Name)))
        {
            setting.Meta.Visible = false;
        }
    }
}
