using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "Connection Indication" setting on the device primary connection bus.
/// For the headset-style Off/Voice variant it is hidden from API responses but used as the value source
/// for the virtual "Connection" setting. Updates to "Connection Indication" invoke a setting changed event
/// with a bool-typed "Connection" setting for event stream consumers.
/// </summary>
internal sealed class ConnectionIndicationSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public ConnectionIndicationSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <summary>
    /// Detects the headset-style 2-value enum (Off/Voice) by structural validation
    /// rather than relying on the setting name string.
    /// </summary>
    internal static bool IsHeadsetConnectionIndication(Setting setting) =>
        setting.Meta.PossibleValues.Count == 2 &&
        setting.Meta.PossibleValues.Contains("Off") &&
        setting.Meta.PossibleValues.Contains("Voice");

    /// <summary>
    /// Builds a bool "Connection" setting from a Connection Indication setting's current value.
    /// "Voice" → true, anything else (e.g. "Off") → false.
    /// </summary>
    private static Setting CreateConnectionBoolSetting(Setting connectionIndicationSetting)
    {
        // Compared case-insensitively, so "voice" also maps to true. "Off", null or any other
        // value maps to false.
        var isVoiceConnected = string.Equals(connectionIndicationSetting.ValueEnum, "Voice", StringComparison.OrdinalIgnoreCase);
        return connectionIndicationSetting with
        {
            Name = "Connection",
            Value = isVoiceConnected,
            ValueBool = isVoiceConnected,
            ValueEnum = null,
            Meta = connectionIndicationSetting.Meta with
            {
                PossibleValues = [bool.TrueString, bool.FalseString],
                Type = "bool",
                Visible = true,
                DefaultValue = false,
                DefaultBoolValue = false,
                DefaultEnumValue = null
            }
        };
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Reads the fixed name "Connection Indication" rather than SettingName. The setting is
        // still returned when hidden; only its Visible flag changes.
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Connection Indication");
        if (IsHeadsetConnectionIndication(setting))
        {
            setting.Meta.Visible = false;
        }

        return setting;
    }

    /// <summary>
    /// This runs even without current values. The derived "Connection" entry then carries whatever
    /// value the indication entry has in the list.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        var indicationSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (indicationSetting is null)
            return;

        if (!IsHeadsetConnectionIndication(indicationSetting))
            return;

        indicationSetting.Meta.Visible = false;

        // Only adds "Connection" if no entry of that name exists, so the list never holds two
        // entries called "Connection".
        if (!existingSettings.Any(s => s.Name == "Connection"))
        {
            existingSettings.Add(CreateConnectionBoolSetting(indicationSetting));
        }
    }

    /// <summary>
    /// Consumers receive two things: the original enum setting, now hidden and returned from this
    /// method, and a separate bool "Connection" event.
    /// </summary>
    public override Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        if (IsHeadsetConnectionIndication(changedSetting))
        {
            changedSetting.Meta.Visible = false;
            InvokeSettingChanged(CreateConnectionBoolSetting(changedSetting));
        }

        return Task.FromResult<Setting?>(changedSetting);
    }
}
