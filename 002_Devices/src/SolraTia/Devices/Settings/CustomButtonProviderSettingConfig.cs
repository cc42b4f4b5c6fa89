using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "Custom Button Provider" setting, which exists as a virtual setting to retain backwards
/// compatibility with the legacy API, where the device's "Custom Button" setting was split into two virtual settings:
/// "Custom Button Provider" (conferencing app options) and
/// "Custom Button Behavior" (multiple call lines).
/// Resolves from the underlying device's "Custom Button" setting when it contains "Microsoft Teams";
/// otherwise falls back to the default behavior.
/// </summary>
internal sealed class CustomButtonProviderSettingConfig : CustomButtonSettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// This is resolved on the first SetAsync and then reused for the lifetime of this instance. It
    /// stays null, and is looked up again, if no non-Teams value exists.
    /// </summary>
    private string? defaultValueForOtherProvider;

    public CustomButtonProviderSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <summary>
    /// Hubs use the base resolution. Other devices use the providers-only view when "Custom Button"
    /// lists "Microsoft Teams".
    /// </summary>
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // For hubs always use default behavior
        if (device.DeviceType == DeviceType.HUB)
            return await base.GetAsync(deviceId, device);

        var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");

        if (customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            return CreateVirtualSettingForProvidersOnly(customButtonSetting);

        // Otherwise use default behavior
        return await base.GetAsync(deviceId, device);
    }

    /// <summary>
    /// The entry is appended on each call, with no check for an existing entry of this name.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // For hubs always use default behavior
        if (device.DeviceType == DeviceType.HUB)
            return;

        var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
        if (customButtonSetting?.Meta.PossibleValues.Contains("Microsoft Teams") == true)
            existingSettings.Add(CreateVirtualSettingForProvidersOnly(customButtonSetting));
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // If we don't know what we should default to for non-Teams setting, get it from the device metadata
        if (defaultValueForOtherProvider is null)
        {
            var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
            // A non-Teams device default is kept as is. If the default is Teams or blank,
            // "Hold/Resume Call" is preferred, then the first non-Teams value. Example: default
            // "Microsoft Teams" with values ["Microsoft Teams", "Mute"] gives "Mute".
            defaultValueForOtherProvider = customButtonSetting.Meta.DefaultEnumValue == "Microsoft Teams"
                || string.IsNullOrWhiteSpace(customButtonSetting.Meta.DefaultEnumValue)
                    ? (customButtonSetting.Meta.PossibleValues.Contains("Hold/Resume Call") ? "Hold/Resume Call" : customButtonSetting.Meta.PossibleValues.FirstOrDefault(x => x != "Microsoft Teams"))
                    : customButtonSetting.Meta.DefaultEnumValue;
        }

        // Only the literal "Other Providers" is replaced by the resolved default. Any other value,
        // such as "Microsoft Teams", is written as given.
        var mappedData = data with
        {
            SettingName = "Custom Button",
            SettingValue = data.SettingValue?.ToString() == "Other Providers" ? defaultValueForOtherProvider : data.SettingValue
        };

        await deviceOperations.SetSettingAsync(mappedData, cancellationToken);

        return true;
    }
}
