using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "Custom Button Behavior" setting, which exists as a virtual setting to retain backwards
/// compatibility with the legacy API, where the device's "Custom Button" setting was split into two virtual settings:
/// "Custom Button Provider" (conferencing app options) and "Custom Button Behavior" (multiple call lines).
/// Resolves from the underlying device's "Custom Button" setting when it contains "Microsoft Teams";
/// otherwise falls back to the default behavior.
/// </summary>
internal sealed class CustomButtonBehaviorSettingConfig : CustomButtonSettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public CustomButtonBehaviorSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Hubs never derive from "Custom Button" and always use the base resolution.
        if (device.DeviceType == DeviceType.HUB)
            return await base.GetAsync(deviceId, device);

        var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
        // Only when "Microsoft Teams" is among the possible values is the behavior-only view
        // built. Otherwise the base resolution is used.
        if (customButtonSetting?.Meta?.PossibleValues?.Contains("Microsoft Teams") == true)
            return CreateVirtualSettingForBehaviorOnly(customButtonSetting);

        // Fall back to default behavior
        return await base.GetAsync(deviceId, device);
    }

    /// <summary>
    /// Hubs add nothing here. For other devices the virtual entry is appended on each call, with no
    /// check for an existing entry of this name.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (device.DeviceType == DeviceType.HUB)
            return;

        var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
        if (customButtonSetting?.Meta.PossibleValues.Contains("Microsoft Teams") == true)
            existingSettings.Add(CreateVirtualSettingForBehaviorOnly(customButtonSetting));
    }

    /// <summary>
    /// The value is passed through unchanged to the device's "Custom Button" setting.
    /// </summary>
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        var mappedData = data with
        {
            SettingName = "Custom Button"
        };

        await deviceOperations.SetSettingAsync(mappedData, cancellationToken);
        return true;
    }
}
