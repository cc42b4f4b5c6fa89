/*
 * Produces a bool setting that exists only for non-hub devices whose "Custom Button" lists
 * "Microsoft Teams" among its possible values. The value is true when Teams is the only possible
 * value and false otherwise; e.g. possible values Teams and Hold/Resume Call give false. GetAsync
 * reads Custom Button from the device, while UpdateSettingList derives the same entry from an
 * already fetched list. When that list lacks current values, a value-less entry is added instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "Custom Button Microsoft Teams Running State" setting, which is a virtual setting that
/// only applies to the "Custom Button" setting with "Microsoft Teams" as an available value.
/// </summary>
internal sealed class CustomButtonMicrosoftTeamsRunningStateSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public CustomButtonMicrosoftTeamsRunningStateSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Hubs never expose this setting.
        if (device.DeviceType == DeviceType.HUB)
            return null;

        var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
        // A missing Custom Button or one without Teams among its values yields null.
        if (customButtonSetting?.Meta.PossibleValues.Contains("Microsoft Teams") == true)
        {
            // Because Teams is already known to be present, a count of 1 means Teams is the sole
            // option.
            return new Setting
            {
                Name = SettingName,
                Value = customButtonSetting.Meta.PossibleValues.Count == 1,
                ValueBool = customButtonSetting.Meta.PossibleValues.Count == 1
            };
        }

        return null;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (device.DeviceType == DeviceType.HUB)
            return;

        var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
        if (customButtonSetting?.Meta.PossibleValues.Contains("Microsoft Teams") == true)
        {
            // Without current values only the name is added, so the list still advertises the
            // setting without a computed value.
            if (includesCurrentValues)
                existingSettings.Add(new Setting
                {
                    Name = SettingName,
                    Value = customButtonSetting.Meta.PossibleValues.Count == 1,
                    ValueBool = customButtonSetting.Meta.PossibleValues.Count == 1
                });
            else
                existingSettings.Add(new Setting
                {
                    Name = SettingName
                });
        }
    }
}
