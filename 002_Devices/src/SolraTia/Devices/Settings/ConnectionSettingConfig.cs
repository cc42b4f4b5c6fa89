/*
 * Exposes a bool "Connection" setting derived from the device's "Connection Indication" enum, and
 * only when that enum is the two-value Off/Voice form recognised by
 * ConnectionIndicationSettingConfig. Reads map Voice to true and anything else to false, then
 * disable the setting unless "Manage All" currently reads True. Writes parse the bool and send
 * Voice or Off to "Connection Indication". UpdateSettingList applies the same Manage All rule to
 * an already built list, in which ConnectionIndicationSettingConfig can add the Connection entry.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "Connection" setting on the primary connection bus.
/// Bool type indicating whether the device is connected to a voice call.
/// Backed by the "Connection Indication" setting Off/Voice enum (hidden from API responses).
/// Writes to "Connection" are translated to a write against "Connection Indication".
/// </summary>
internal sealed class ConnectionSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<ConnectionSettingConfig> logger;

    public ConnectionSettingConfig(string settingName, IDeviceOperations deviceOperations, ILoggerFactory loggerFactory)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        logger = loggerFactory.CreateLogger<ConnectionSettingConfig>();
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var indicationSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Connection Indication");
        // Any other enum shape returns null, so devices without the Off/Voice form get no
        // Connection setting.
        if (indicationSetting is not null && ConnectionIndicationSettingConfig.IsHeadsetConnectionIndication(indicationSetting))
        {
            // The comparison ignores case, so "voice" also counts as connected; a ValueEnum of
            // "Off" or null gives false.
            var isVoiceConnected = string.Equals(indicationSetting.ValueEnum, "Voice", StringComparison.OrdinalIgnoreCase);
            // The with-expressions build new Setting and Meta records, so the later Manage All
            // edits touch the virtual setting rather than the fetched indication record.
            var setting = indicationSetting with
            {
                Name = "Connection",
                Value = isVoiceConnected,
                ValueBool = isVoiceConnected,
                ValueEnum = null,
                Meta = indicationSetting.Meta with
                {
                    PossibleValues = [bool.TrueString, bool.FalseString],
                    Type = "bool",
                    Visible = true,
                    DefaultValue = false,
                    DefaultBoolValue = false,
                    DefaultEnumValue = null
                }
            };

            await ApplyManageAllEnablementAsync(device, setting);
            return setting;
        }

        return null;
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // A null value or text that bool.TryParse rejects returns false without writing anything;
        // "True" and "true" both parse.
        if (data.SettingValue is null || !bool.TryParse(data.SettingValue.ToString(), out var connected))
        {
            return false;
        }

        // The other request fields carry over unchanged; e.g. "true" becomes a write of "Voice" to
        // "Connection Indication", and "false" becomes "Off".
        var mappedData = data with
        {
            SettingName = "Connection Indication",
            SettingValue = connected ? "Voice" : "Off"
        };
        await deviceOperations.SetSettingAsync(mappedData, cancellationToken);
        // Returns true once the write completes; exceptions from SetSettingAsync propagate.
        return true;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (!includesCurrentValues)
            return;

        var connectionSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (connectionSetting is null)
            return;

        // If "Manage All" is absent from the list, Connection's enablement is left as it is.
        var manageAllSetting = existingSettings.FirstOrDefault(s => s.Name == "Manage All");
        if (manageAllSetting is not null)
        {
            // Only the exact text "True", which a bool true produces, keeps the setting enabled;
            // null or any other text disables it and adds the tied-to-another-setting status.
            if (manageAllSetting.Value?.ToString() != bool.TrueString)
            {
                connectionSetting.Meta.Enabled = false;
                connectionSetting.Meta.Statuses = connectionSetting.Meta.Statuses.Union([SettingStatus.EnabledTiedToAnotherSetting]);
            }
        }
    }

    private async Task ApplyManageAllEnablementAsync(IAttachedDevice device, Setting connectionSetting)
    {
        try
        {
            var manageAllSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Manage All");
            if (manageAllSetting is not null)
            {
                if (manageAllSetting.Value?.ToString() != bool.TrueString)
                {
                    connectionSetting.Meta.Enabled = false;
                    connectionSetting.Meta.Statuses = connectionSetting.Meta.Statuses.Union([SettingStatus.EnabledTiedToAnotherSetting]);
                }
            }
        }
        catch (SettingNotSupportedException ex)
        {
            // An unsupported Manage All leaves enablement as the device reported it; other
            // exceptions propagate out of GetAsync.
            logger.LogDebug(ex, "ManageAll setting not supported on device '{DeviceId}' — Connection enablement unchanged", device.PrimaryConnectionBusDeviceId);
        }
    }
}
