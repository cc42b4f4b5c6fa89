using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// The physical values that need to be written to the two underlying meringue settings
/// when a compound (synthetic) sub-setting is changed in the UI.
/// A <c>null</c> value indicates that the corresponding setting should NOT be touched.
/// </summary>
internal record MuteReminderPhysicalUpdate(string? MuteReminderValue, string? MuteReminderTimeValue);

/// <summary>
/// Stateless resolver that converts a logical change to a single compound sub-setting
/// (trigger, operation, or interval) into the physical values that need to be written to
/// the two underlying meringue settings (MuteReminder and MuteReminderTime).
/// </summary>
internal static class MuteReminderCompoundResolver
{
    internal const string DefaultInterval = "1 minute";

    // ── Trigger changes ──────────────────────────────────────────────────

    /// <summary>
    /// Resolves a trigger change on the compound setting into the physical update needed.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveTriggerChange(
        string newTrigger,
        string? muteReminderCurrentValue,
        ICollection<string>? muteReminderPossibleValues,
        string? muteReminderTimeCurrentValue)
    {
        // A null possible-values list marks a timing-only device. A non-null list takes the mode
        // path even if the current value is null.
        if (muteReminderPossibleValues != null)
        {
            // Scenario 1: has MuteReminder (mode) device — write CW mode value
            return ResolveTriggerChangeForModeDevice(newTrigger, muteReminderCurrentValue, muteReminderPossibleValues);
        }
        else
        {
            // Scenario 2: timing-only (no MuteReminder, has MuteReminderTime)
            return ResolveTriggerChangeForTimingOnlyDevice(newTrigger, muteReminderTimeCurrentValue);
        }
    }

    /// <summary>
    /// Resolves a timed device operation change.
    /// Returns writes only to the mode device.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveTimedOperationChange(string newOperation)
    {
        // The result is not checked against the device's possible values. An unknown operation
        // maps to TimeBased_OnScreenAudible.
        string cwValue = MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation(
            "time_based", newOperation);
        return new MuteReminderPhysicalUpdate(cwValue, null);
    }

    /// <summary>
    /// Resolves a voice device operation change.
    /// Returns writes only to the mode device.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveVoiceOperationChange(string newOperation)
    {
        string cwValue = MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation(
            "voice_activated", newOperation);
        return new MuteReminderPhysicalUpdate(cwValue, null);
    }

    // ── Interval changes ─────────────────────────────────────────────────

    /// <summary>
    /// Resolves an interval change. Writes the interval value to MuteReminderTime.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveIntervalChange(string newInterval)
    {
        // Guard against writing 'Off' to MuteReminderTime, which would disable
        // the timing and lose the remembered interval.
        if (string.Equals(newInterval, "Off", StringComparison.OrdinalIgnoreCase)
            || string.Equals(newInterval, "0", StringComparison.Ordinal))
        {
            // Throws instead of ignoring the value, because turning the reminder off goes through
            // the trigger change.
            throw new ArgumentException("Interval cannot be set to Off or 0 from UI", nameof(newInterval));
        }

        return new MuteReminderPhysicalUpdate(null, newInterval);
    }

    // ── Private helpers ──────────────────────────────────────────────────

    private static MuteReminderPhysicalUpdate ResolveTriggerChangeForModeDevice(
        string newTrigger,
        string? muteReminderCurrentValue,
        ICollection<string> muteReminderPossibleValues)
    {
        if (newTrigger == "off")
        {
            // Only the mode value is written. MuteReminderTime is left alone, so the interval
            // survives while the reminder is off.
            return new MuteReminderPhysicalUpdate("Off", null);
        }

        // Find a CW value matching the new trigger, preserving the currently-selected operation as long as possible.
        string currentOperation = MuteReminderCompoundBuilder.GetOperationFromCwValue(muteReminderCurrentValue);
        string targetCwValue = FindBestMuteReminderValue(newTrigger, currentOperation, muteReminderPossibleValues);
        return new MuteReminderPhysicalUpdate(targetCwValue, null);
    }

    private static MuteReminderPhysicalUpdate ResolveTriggerChangeForTimingOnlyDevice(
        string newTrigger,
        string? muteReminderTimeCurrentValue)
    {
        if (newTrigger == "off")
        {
            // A timing-only device has no mode setting, so it is turned off by writing "Off" to
            // the interval. A later switch-on then writes DefaultInterval.
            return new MuteReminderPhysicalUpdate(null, "Off");
        }

        // Switching to time_based: if currently Off or empty, set default interval.
        // Otherwise, preserve the existing interval — the user's preferred setting.
        if (IsOffOrEmpty(muteReminderTimeCurrentValue))
        {
            return new MuteReminderPhysicalUpdate(null, DefaultInterval);
        }

        // Both values are null, so nothing is written and the existing interval stays in effect.
        return new MuteReminderPhysicalUpdate(null, null);
    }

    private static string FindBestMuteReminderValue(
        string newTrigger,
        string currentOperation,
        ICollection<string> muteReminderPossibleValues)
    {
        // Try to preserve the current operation with the new trigger type
        string preferredCwValue = MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation(
            newTrigger, currentOperation);
        // Example: current value VoiceDetect_Audible, new trigger time_based. TimeBased_Audible is
        // used if offered, otherwise TimeBased_OnScreenAudible, otherwise the first TimeBased_
        // value.
        if (muteReminderPossibleValues.Contains(preferredCwValue))
        {
            return preferredCwValue;
        }

        // Try on_screen_and_audible
        string onScreenAndAudibleValue = MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation(
            newTrigger, "on_screen_and_audible");
        if (muteReminderPossibleValues.Contains(onScreenAndAudibleValue))
        {
            return onScreenAndAudibleValue;
        }

        // Fallback: first CW trigger value matching the new trigger family
        string prefix = newTrigger == "time_based" ? "TimeBased_" : "VoiceDetect_";
        // Any trigger other than time_based uses the VoiceDetect_ prefix. First throws
        // InvalidOperationException if no offered value has that prefix.
        return muteReminderPossibleValues.First(v => v.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Uses the same off rule as GetTriggerFromTimingSetting, with null and empty also counted as
    /// off.
    /// </summary>
    private static bool IsOffOrEmpty(string? value)
    {
        return string.IsNullOrEmpty(value)
               || string.Equals(value, "0", StringComparison.Ordinal)
               || string.Equals(value, "Off", StringComparison.OrdinalIgnoreCase);
    }
}
