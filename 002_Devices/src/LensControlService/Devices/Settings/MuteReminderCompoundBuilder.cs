/*
 * Converts between a device's single mute-reminder mode value (such as "TimeBased_OnScreen") and a
 * compound setting split into trigger, per-trigger operation and interval sub-values. The three
 * dictionaries hold the mode-to-trigger, mode-to-operation and reverse mappings, and the Get
 * helpers wrap them with fallbacks for null or unknown input. BuildCompoundSetting calls
 * BuildCompoundValue and BuildCompoundMeta, which branch the same way on whether a mode setting
 * exists, so for the same inputs their entries come out with the same names in the same order.
 * Operation choices are read from the mode setting's possible values by prefix through
 * DeriveOperationPossibleValues.
 */
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Shared logic for building composite mute reminder compound settings from sub-settings.
/// </summary>
internal static class MuteReminderCompoundBuilder
{
    /// <summary>
    /// Every TimeBased_ and VoiceDetect_ variant collapses to the same trigger, so the operation
    /// part is dropped here and must be read from CwValueToOperation.
    /// </summary>
    internal static readonly Dictionary<string, string> CwValueToTrigger = new()
    {
        ["Off"] = "off",
        ["TimeBased_OnScreenAudible"] = "time_based",
        ["TimeBased_OnScreen"] = "time_based",
        ["TimeBased_Audible"] = "time_based",
        ["VoiceDetect_OnScreenAudible"] = "voice_activated",
        ["VoiceDetect_OnScreen"] = "voice_activated",
        ["VoiceDetect_Audible"] = "voice_activated"
    };

    /// <summary>
    /// There is no "Off" key, so for Off GetOperationFromCwValue returns its default operation.
    /// </summary>
    internal static readonly Dictionary<string, string> CwValueToOperation = new()
    {
        ["TimeBased_OnScreenAudible"] = "on_screen_and_audible",
        ["TimeBased_OnScreen"] = "on_screen",
        ["TimeBased_Audible"] = "audible",
        ["VoiceDetect_OnScreenAudible"] = "on_screen_and_audible",
        ["VoiceDetect_OnScreen"] = "on_screen",
        ["VoiceDetect_Audible"] = "audible"
    };

    /// <summary>
    /// Reverse of the two maps above; the ("off", "") entry is never reached through
    /// GetCwValueForTriggerAndOperation, which returns "Off" for the "off" trigger before looking
    /// anything up.
    /// </summary>
    internal static readonly Dictionary<(string trigger, string operation), string> TriggerAndOperationToCwValue = new()
    {
        [("off", "")] = "Off",
        [("time_based", "on_screen_and_audible")] = "TimeBased_OnScreenAudible",
        [("time_based", "on_screen")] = "TimeBased_OnScreen",
        [("time_based", "audible")] = "TimeBased_Audible",
        [("voice_activated", "on_screen_and_audible")] = "VoiceDetect_OnScreenAudible",
        [("voice_activated", "on_screen")] = "VoiceDetect_OnScreen",
        [("voice_activated", "audible")] = "VoiceDetect_Audible"
    };

    internal static string GetTriggerFromCwValue(string? cwValue)
    {
        // A null or unrecognised mode value yields "off".
        if (cwValue != null && CwValueToTrigger.TryGetValue(cwValue, out string? trigger))
        {
            return trigger;
        }

        return "off";
    }

    internal static string GetOperationFromCwValue(string? cwValue)
    {
        // A null, unknown or "Off" mode yields "on_screen_and_audible", so a trigger switch from
        // Off starts from that operation.
        if (cwValue != null && CwValueToOperation.TryGetValue(cwValue, out string? operation))
        {
            return operation;
        }

        return "on_screen_and_audible";
    }

    /// <summary>
    /// The result is not checked against the device's possible values. An unknown operation for a
    /// known trigger falls back to its OnScreenAudible variant, e.g. ("time_based", "x") gives
    /// "TimeBased_OnScreenAudible"; an unknown trigger gives "Off".
    /// </summary>
    internal static string GetCwValueForTriggerAndOperation(string trigger, string operation)
    {
        if (trigger == "off")
        {
            return "Off";
        }

        if (TriggerAndOperationToCwValue.TryGetValue((trigger, operation), out string? value))
        {
            return value;
        }

        // Fallback: pick default for trigger type
        if (trigger == "voice_activated")
        {
            return "VoiceDetect_OnScreenAudible";
        }

        if (trigger == "time_based")
        {
            return "TimeBased_OnScreenAudible";
        }

        return "Off";
    }

    internal static string GetTriggerFromTimingSetting(Setting? timeSetting)
    {
        // The value is compared as its ToString text: a null setting or value, an empty string,
        // "0" or any casing of "Off" all mean off, and any other interval means time_based.
        string? value = timeSetting?.Value?.ToString();
        if (string.IsNullOrEmpty(value) || string.Equals(value, "0", StringComparison.Ordinal) || string.Equals(value, "Off", StringComparison.OrdinalIgnoreCase))
        {
            return "off";
        }

        return "time_based";
    }

    /// <summary>
    /// "off" always comes first; each other trigger is added only if some mode value has its
    /// prefix, e.g. ["Off", "VoiceDetect_Audible"] gives ["off", "voice_activated"].
    /// </summary>
    internal static List<string> DeriveTriggerPossibleValues(ICollection<string> cwPossibleValues)
    {
        List<string> triggerValues = ["off"];

        if (cwPossibleValues.Any(v => v.StartsWith("TimeBased_", StringComparison.Ordinal)))
        {
            triggerValues.Add("time_based");
        }

        if (cwPossibleValues.Any(v => v.StartsWith("VoiceDetect_", StringComparison.Ordinal)))
        {
            triggerValues.Add("voice_activated");
        }

        return triggerValues;
    }

    internal static List<string> DeriveTimedOperationPossibleValues(ICollection<string> cwPossibleValues)
    {
        return DeriveOperationPossibleValues(cwPossibleValues, "TimeBased_");
    }

    internal static List<string> DeriveVoiceOperationPossibleValues(ICollection<string> cwPossibleValues)
    {
        return DeriveOperationPossibleValues(cwPossibleValues, "VoiceDetect_");
    }

    /// <summary>
    /// Returns null only when both settings are missing. Statuses from both settings are merged
    /// with Union, so equal entries appear once, and Enabled depends only on isLockedByPolicy.
    /// </summary>
    internal static Setting? BuildCompoundSetting(Setting? muteReminderSetting, Setting? timeSetting, bool isLockedByPolicy = false)
    {
        if (muteReminderSetting == null && timeSetting == null)
        {
            return null;
        }

        List<BusListSettingsValueCompound> compoundValue = BuildCompoundValue(muteReminderSetting, timeSetting);
        List<BusListSettingsMetadataCompound> compoundMeta = BuildCompoundMeta(muteReminderSetting, timeSetting);

        IEnumerable<SettingStatus> statuses = (muteReminderSetting?.Meta.Statuses ?? [])
            .Union(timeSetting?.Meta.Statuses ?? []);

        return new()
        {
            Name = "Mute Reminder Compound",
            ValueCompound = compoundValue,
            Meta = new()
            {
                Type = "compound",
                Compound = [.. compoundMeta],
                Statuses = [.. statuses],
                Visible = true,
                // Since the settings above are only those which can be modified, we should make sure that the enabled flag on the
                // compound settings moves according to the underlying settings.
                Enabled = !isLockedByPolicy
            }
        };
    }

    internal static List<BusListSettingsValueCompound> BuildCompoundValue(Setting? muteReminderSetting, Setting? timeSetting)
    {
        bool hasModeDevice = muteReminderSetting != null;
        string? cwValue = muteReminderSetting?.Value?.ToString();

        // With a mode setting the trigger comes from its value; otherwise it is inferred from the
        // interval alone.
        string trigger = hasModeDevice
            ? GetTriggerFromCwValue(cwValue)
            : GetTriggerFromTimingSetting(timeSetting);

        List<BusListSettingsValueCompound> compoundValue = [];

        compoundValue.Add(MakeEnumValue("trigger", trigger));

        if (hasModeDevice)
        {
            List<string> cwPossibleValues = muteReminderSetting!.Meta.PossibleValues;
            // An operation sub-value is emitted only for the trigger families this device offers,
            // matching the entries BuildCompoundMeta emits.
            bool hasTimedModes = DeriveTimedOperationPossibleValues(cwPossibleValues).Count > 0;
            bool hasVoiceModes = DeriveVoiceOperationPossibleValues(cwPossibleValues).Count > 0;

            if (hasTimedModes)
            {
                // When the current trigger belongs to another family the entry still appears, with
                // a null value; e.g. trigger voice_activated gives operation_when_timed a null
                // value.
                string? operationWhenTimed = trigger == "time_based"
                    ? GetOperationFromCwValue(cwValue)
                    : null;
                compoundValue.Add(MakeEnumValue("operation_when_timed", operationWhenTimed!));
            }

            if (hasVoiceModes)
            {
                string? operationWhenVoice = trigger == "voice_activated"
                    ? GetOperationFromCwValue(cwValue)
                    : null;
                compoundValue.Add(MakeEnumValue("operation_when_voice_activated", operationWhenVoice!));
            }
        }
        else if (timeSetting != null)
        {
            // Timing-only device: operation is always on_screen_and_audible.
            string? operationWhenTimed = trigger == "time_based"
                ? "on_screen_and_audible"
                : null;
            // Same pattern as the mode case: null value unless the interval currently means
            // time_based.
            compoundValue.Add(MakeEnumValue("operation_when_timed", operationWhenTimed!));
        }

        if (timeSetting != null)
        {
            string? timingValue = timeSetting.Value?.ToString();

            // When trigger is Off, the underlying meringue value may be "Off".
            // Show the first actual interval instead so the UI dropdown has a valid selection.
            if (timingValue != null && (string.Equals(timingValue, "Off", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(timingValue, "0", StringComparison.Ordinal)))
            {
                // Picks the first possible value that is neither Off nor "0"; if none exists,
                // FirstOrDefault yields null and the interval entry carries null.
                timingValue = timeSetting.Meta.PossibleValues.FirstOrDefault(
                    v => !string.Equals(v, "Off", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(v, "0", StringComparison.Ordinal));
            }

            compoundValue.Add(MakeEnumValue("interval", timingValue!));
        }

        return compoundValue;
    }

    /// <summary>
    /// Must stay in step with BuildCompoundValue: the same condition decides each entry, so
    /// sub-values and their metadata pair up by name.
    /// </summary>
    internal static List<BusListSettingsMetadataCompound> BuildCompoundMeta(Setting? muteReminderSetting, Setting? timeSetting)
    {
        bool isModeDevice = muteReminderSetting != null;
        List<BusListSettingsMetadataCompound> compoundMeta = [];

        // Trigger: always present
        List<string> triggerValues = isModeDevice
            ? DeriveTriggerPossibleValues(muteReminderSetting!.Meta.PossibleValues)
            : ["off", "time_based"];
        compoundMeta.Add(MakeEnumMeta("trigger", triggerValues));

        if (isModeDevice)
        {
            List<string> cwPossibleValues = muteReminderSetting!.Meta.PossibleValues;
            List<string> timedOperations = DeriveTimedOperationPossibleValues(cwPossibleValues);
            if (timedOperations.Count > 0)
            {
                compoundMeta.Add(MakeEnumMeta("operation_when_timed", timedOperations));
            }

            List<string> voiceOperations = DeriveVoiceOperationPossibleValues(cwPossibleValues);
            if (voiceOperations.Count > 0)
            {
                compoundMeta.Add(MakeEnumMeta("operation_when_voice_activated", voiceOperations));
            }
        }
        else if (timeSetting != null)
        {
            // Timing-only device: operation is always on_screen_and_audible
            compoundMeta.Add(MakeEnumMeta("operation_when_timed", ["on_screen_and_audible"]));
        }

        if (timeSetting != null)
        {
            // Only "Off" (any casing) is removed here, while BuildCompoundValue also skips "0"
            // when picking a displayed interval.
            List<string> intervalValues = [.. timeSetting.Meta.PossibleValues.Where(v => !string.Equals(v, "Off", StringComparison.OrdinalIgnoreCase))];
            compoundMeta.Add(MakeEnumMeta("interval", intervalValues));
        }

        return compoundMeta;
    }

    /// <summary>
    /// Strips the prefix and maps the known suffixes; unknown suffixes and repeats are skipped, and
    /// order follows first appearance, e.g. ["TimeBased_Audible", "TimeBased_OnScreen"] gives
    /// ["audible", "on_screen"].
    /// </summary>
    private static List<string> DeriveOperationPossibleValues(ICollection<string> cwPossibleValues, string prefix)
    {
        List<string> operations = [];
        foreach (string v in cwPossibleValues)
        {
            if (v.StartsWith(prefix, StringComparison.Ordinal))
            {
                string suffix = v[prefix.Length..];
                string? operation = suffix switch
                {
                    "OnScreenAudible" => "on_screen_and_audible",
                    "OnScreen" => "on_screen",
                    "Audible" => "audible",
                    _ => null
                };
                if (operation != null && !operations.Contains(operation))
                {
                    operations.Add(operation);
                }
            }
        }

        return operations;
    }

    private static BusListSettingsValueCompound MakeEnumValue(string name, string value)
    {
        // The same string is stored in both Value and ValueEnum.
        return new()
        {
            Name = name,
            Value = value,
            ValueEnum = value,
            Type = "enum"
        };
    }

    private static BusListSettingsMetadataCompound MakeEnumMeta(string name, List<string> possibleValues)
    {
        return new()
        {
            Name = name,
            Type = "enum",
            PossibleValues = possibleValues
        };
    }
}
