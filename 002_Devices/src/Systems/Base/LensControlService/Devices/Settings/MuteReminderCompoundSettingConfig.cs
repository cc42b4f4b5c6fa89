using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

// Merges Mute Reminder + Mute Reminder Time into a single compound setting for the UI.
// Does not hold any SettingAbstract instances — always fetches via IDeviceOperations.GetSettingAsync.
internal sealed class MuteReminderCompoundSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations _deviceOps;
    private readonly ILockedSettingsStorage? _lockedStorage;

    /// <summary>
    /// Without locked-settings storage, the compound is always reported as unlocked.
    /// </summary>
    public MuteReminderCompoundSettingConfig(string settingName, IDeviceOperations deviceOperations, ILockedSettingsStorage? lockedSettingsStorage = null)
        : base(settingName)
    {
        _deviceOps = deviceOperations;
        _lockedStorage = lockedSettingsStorage;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The two children are fetched one after the other. An unsupported child yields null and
        // does not fail the read.
        var muteReminderSetting = await GetSettingOrNullAsync(deviceId, "Mute Reminder");
        var muteReminderTimeSetting = await GetSettingOrNullAsync(deviceId, "Mute Reminder Time");

        if (muteReminderSetting is null && muteReminderTimeSetting is null)
            return null;

        return MuteReminderCompoundBuilder.BuildCompoundSetting(
            muteReminderSetting,
            muteReminderTimeSetting,
            _lockedStorage?.IsMuteReminderCompoundLocked(device.DeviceId) ?? false);
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        if (data.SettingValueCompound is not null && data.SettingValueCompound.Any())
        {
            // Resolve raw UI values from compound input
            string? triggerValue = null;
            string? timedOpValue = null;
            string? voiceOpValue = null;
            string? intervalValue = null;

            foreach (var sub in data.SettingValueCompound)
            {
                // Value takes precedence over ValueEnum. Empty strings are treated as absent, so a
                // sub-value cannot be cleared to "" through this path.
                var val = sub.Value?.ToString() ?? sub.ValueEnum;
                if (string.IsNullOrEmpty(val)) continue;

                // Unknown names are ignored. If a name is repeated, the last non-empty value wins.
                switch (sub.Name)
                {
                    case "trigger":
                        triggerValue = val;
                        break;
                    case "operation_when_timed":
                        timedOpValue = val;
                        break;
                    case "operation_when_voice_activated":
                        voiceOpValue = val;
                        break;
                    case "interval":
                        intervalValue = val;
                        break;
                }
            }

            // Interval-only change: nothing else is set, and only the interval carries a value.
            if (triggerValue is null && timedOpValue is null && voiceOpValue is null && intervalValue is not null)
            {
                // This path skips fetching the children and writes the resolved update as is,
                // without the stripping applied further down.
                var intervalUpdate = MuteReminderCompoundResolver.ResolveIntervalChange(intervalValue);
                await WritePhysicalUpdateAsync(data, intervalUpdate, cancellationToken);
                return true;
            }

            // Fetch both child settings for trigger resolution, even on partial updates,
            // because the resolver needs the current physical off-trigger capability.
            var muteReminderSetting = await GetSettingOrNullAsync(data.Path, "Mute Reminder");
            var muteReminderTimeSetting = await GetSettingOrNullAsync(data.Path, "Mute Reminder Time");

            var currentMrValue = muteReminderSetting?.Value?.ToString();
            var availableTriggers = muteReminderSetting?.Meta.PossibleValues;
            var offTriggerValue = muteReminderTimeSetting?.Value?.ToString();

            MuteReminderPhysicalUpdate? update = null;

            if (triggerValue is not null)
            {
                update = MuteReminderCompoundResolver.ResolveTriggerChange(triggerValue, currentMrValue, availableTriggers, offTriggerValue);

                // When switching to "off" on a device without a separate Mute Reminder child,
                // the resolved update is written as it is and completes the request.
                if (triggerValue == "off" && muteReminderSetting is null)
                {
                    await WritePhysicalUpdateAsync(data, update, cancellationToken);
                    return true;
                }
            }

            if (timedOpValue is not null)
                update = Merge(update, MuteReminderCompoundResolver.ResolveTimedOperationChange(timedOpValue));

            if (voiceOpValue is not null)
                update = Merge(update, MuteReminderCompoundResolver.ResolveVoiceOperationChange(voiceOpValue));

            if (intervalValue is not null)
                update = Merge(update, MuteReminderCompoundResolver.ResolveIntervalChange(intervalValue));

            if (update is not null)
            {
                // Strip child value updates unless we have a corresponding physical child setting to send them to
                if (muteReminderSetting is null && update.MuteReminderValue is not null)
                    update = new((string?)null, update.MuteReminderTimeValue);
                await WritePhysicalUpdateAsync(data, update, cancellationToken);
            }
            // This returns true whenever compound input was present, even if no sub-value produced
            // a write.
            return true;
        }
        // False means the request carried no compound values.
        return false;
    }

    // Runs before settings reach the UI: removes the individual setting entries from the list
    // and inserts a compound entry in their place (using whichever children are available).
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // This guard stops a second compound from being inserted if the list was already
        // processed.
        if (existingSettings.Any(s => s.Name == "Mute Reminder Compound")) return;

        var muteReminderSetting = existingSettings.FirstOrDefault(s => s.Name == "Mute Reminder");
        var muteReminderTimeSetting = existingSettings.FirstOrDefault(s => s.Name == "Mute Reminder Time");

        if (muteReminderSetting is null && muteReminderTimeSetting is null) return;

        var compound = MuteReminderCompoundBuilder.BuildCompoundSetting(
            muteReminderSetting,
            muteReminderTimeSetting,
            _lockedStorage?.IsMuteReminderCompoundLocked(device.DeviceId) ?? false);

        if (compound is null) return;

        // The children stay in the list but are hidden and disabled.
        if (muteReminderSetting is not null) { muteReminderSetting.Meta.Visible = false; muteReminderSetting.Meta.Enabled = false; }
        if (muteReminderTimeSetting is not null) { muteReminderTimeSetting.Meta.Visible = false; muteReminderTimeSetting.Meta.Enabled = false; }

        // The compound goes directly after Mute Reminder when present, otherwise after Mute
        // Reminder Time. The null-forgiving operator holds because the check above guarantees at
        // least one child.
        var insertAt = muteReminderSetting is not null
            ? existingSettings.IndexOf(muteReminderSetting) + 1
            : existingSettings.IndexOf(muteReminderTimeSetting!) + 1;

        existingSettings.Insert(insertAt, compound);
    }

    public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        // A change event for either child follows a UpdateSettingList that sent the compound in their place.
        // Fetch both children from the device and fire a single change event for the compound.
        if (changedSetting.Name is not "Mute Reminder" and not "Mute Reminder Time")
            return changedSetting;

        var deviceId = device.PrimaryConnectionBusDeviceId;

        var (mrSetting, mrTimeSetting) = changedSetting.Name == "Mute Reminder"
            ? (changedSetting, await GetSettingOrNullAsync(deviceId, "Mute Reminder Time"))
            : (await GetSettingOrNullAsync(deviceId, "Mute Reminder"), changedSetting);

        var compound = MuteReminderCompoundBuilder.BuildCompoundSetting(
            mrSetting,
            mrTimeSetting,
            _lockedStorage?.IsMuteReminderCompoundLocked(device.DeviceId) ?? false);

        // A null compound raises no event, but the child is still hidden below.
        if (compound is not null) InvokeSettingChanged(compound);

        // Suppress the original child settings so they never reach the UI
        changedSetting.Meta.Visible = false;
        changedSetting.Meta.Enabled = false;
        return changedSetting;
    }

    private async Task<Setting?> GetSettingOrNullAsync(string deviceId, string settingName)
    {
        // Reads are not cancellable, even when called from SetAsync. Only
        // SettingNotSupportedException becomes null, and other failures propagate.
        try { return await _deviceOps.GetSettingAsync(deviceId, settingName, CancellationToken.None); }
        catch (SettingNotSupportedException) { return null; }
    }

    private async Task WritePhysicalUpdateAsync(DeviceSettingRequestData data, MuteReminderPhysicalUpdate update, CancellationToken cancellationToken)
    {
        if (update.MuteReminderValue is not null)
        {
            // Mute Reminder is always written before Mute Reminder Time. The compound payload is
            // cleared so each child request carries only its plain value.
            await _deviceOps.SetSettingAsync(data with
            {
                SettingName = "Mute Reminder",
                SettingValue = update.MuteReminderValue,
                SettingValueCompound = null,
            }, cancellationToken);
        }

        if (update.MuteReminderTimeValue is not null)
        {
            await _deviceOps.SetSettingAsync(data with
            {
                SettingName = "Mute Reminder Time",
                SettingValue = update.MuteReminderTimeValue,
                SettingValueCompound = null,
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Later updates win field by field, and null means "leave unchanged". Existing ("A", "10")
    /// merged with (null, "20") gives ("A", "20"). Because of the call order above, a field set by
    /// several inputs takes the value from the interval, then the voice operation, then the timed
    /// operation, then the trigger.
    /// </summary>
    private static MuteReminderPhysicalUpdate Merge(MuteReminderPhysicalUpdate? existing, MuteReminderPhysicalUpdate update)
    {
        if (existing is null) return update;

        return new(
            update.MuteReminderValue ?? existing.MuteReminderValue,
            update.MuteReminderTimeValue ?? existing.MuteReminderTimeValue);
    }
}
