using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Class representing the logic for the Poly Perimeter Web Config
/// We need to get all 4 setting values when first this setting turns
/// TRUE, but not get the settings all the other times. So we need
/// this special setting config to get the 4 settings when web config
/// calls get settings on us.
/// </summary>
internal sealed class PolyPerimeterEnableSettingConfg : SettingConfigBase
{
    /// <summary>
    /// Child settings to query from the device individually
    /// </summary>
    private readonly List<string> childPerimeterSettings = ["Poly Perimeter - Width", "Poly Perimeter - Depth", "Poly Perimeter - Front", "Poly Perimeter - Metric"];

    internal PolyPerimeterEnableSettingConfg(string settingName) : base(settingName)
    {
    }

    /// <summary>
    /// Overrides OnSettingChangedAsync to push updates to all the child setting values only if this setting
    /// is being set to TRUE... If we did this every time, the app would go into a vicious loop of
    /// setting and getting settings forever.
    /// </summary>
    /// <param name="changedSetting">The setting that has changed since the last time it was queried</param>
    /// <param name="device">The device associated with this config</param>
    /// <returns>Task</returns>
    public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        // Only an explicit true triggers the four child reads. A null or false value returns at
        // once, which keeps setting and getting from looping.
        if (changedSetting.ValueBool == true)
        {
            // We only want to read the 4 child settings to update our perimeter web config cache
            // if the current state of the setting is TRUE. this setting actually queries the other
            // settings to update the web config cache that is needed to remember the current state
            // of these settings when a user navigates away from and then back to the pages since
            // the devices don't actually have a way to cache the current state of the Set Perimeter,
            // Clear and Update perimeter settings.

            InvokeSettingsChanged(await ReadSettingsAsync(device, childPerimeterSettings));
        }

        // The changed setting itself is always returned unmodified.
        return changedSetting;
    }
}
