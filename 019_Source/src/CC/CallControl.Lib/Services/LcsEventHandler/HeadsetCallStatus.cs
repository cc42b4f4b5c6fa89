/*
 * Turns a device-setting message into a headset call-status change. TryParse rejects messages with
 * a blank device id, no setting, or a setting not named exactly "Headset Call Status".
 * TryResolveState then scans the setting's "State" entries, taken from the struct array when
 * present and otherwise from the single compound. AccumulateStates sets shared flags through ref
 * parameters, and the resolver ranks Active over Ringing over Idle. TryParse returns null when no
 * usable state is found.
 */
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;

namespace CallControl.Services.LcsEventHandler;

public sealed record HeadsetCallStatusChanged(
    string DeviceId,
    HeadsetCallStatusState State);

/// <summary>
/// Classifies Replicant headset call-status device settings into 
/// <see cref="HeadsetCallStatusState.Idle" />, <see cref="HeadsetCallStatusState.Ringing" />, or <see cref="HeadsetCallStatusState.Active" />.
/// </summary>
public static class HeadsetCallStatusParser
{
    public const string HeadsetCallStatusSettingName = "Headset Call Status";

    /// <summary>
    /// Returns null rather than throwing for any unusable message; only a null message itself
    /// throws.
    /// </summary>
    public static HeadsetCallStatusChanged? TryParse(DeviceSetting message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (string.IsNullOrWhiteSpace(message.DeviceId))
        {
            return null;
        }

        var setting = message.Setting;
        if (setting is null)
        {
            return null;
        }

        // Ordinal comparison, so a name that differs only in case is ignored, unlike the
        // case-insensitive "State" match further down.
        if (!string.Equals(setting.Name, HeadsetCallStatusSettingName, StringComparison.Ordinal))
        {
            return null;
        }

        if (!TryResolveState(setting, out var state))
        {
            return null;
        }

        return new HeadsetCallStatusChanged(message.DeviceId, state);
    }

    private static bool TryResolveState(Setting setting, out HeadsetCallStatusState state)
    {
        var hasStates = false;
        var hasActiveState = false;
        var hasRingingState = false;
        // Starts true and is cleared by any entry that is not Idle, so it only has meaning once
        // hasStates has been set.
        var allStatesIdle = true;

        // When both the array and the compound are present, only the array is read.
        if (setting.ValueStructArray is not null)
        {
            foreach (var entry in setting.ValueStructArray)
            {
                AccumulateStates(entry, ref hasStates, ref hasActiveState, ref hasRingingState, ref allStatesIdle);
            }
        }
        else if (setting.ValueCompound is not null)
        {
            AccumulateStates(setting.ValueCompound, ref hasStates, ref hasActiveState, ref hasRingingState, ref allStatesIdle);
        }

        if (!hasStates)
        {
            state = HeadsetCallStatusState.Idle;
            return false;
        }

        // Precedence example: entries "Idle" and "Ringing" give Ringing, and adding "Active" gives
        // Active whatever the entry order.
        if (hasActiveState)
        {
            state = HeadsetCallStatusState.Active;
            return true;
        }

        if (hasRingingState)
        {
            state = HeadsetCallStatusState.Ringing;
            return true;
        }

        if (allStatesIdle)
        {
            state = HeadsetCallStatusState.Idle;
            return true;
        }

        // Reached when states exist but none is Active, Ringing or Idle, e.g. a single "On Hold"
        // entry, so the setting is reported as unparsable rather than mapped to a guess.
        state = HeadsetCallStatusState.Idle;
        return false;
    }

    private static void AccumulateStates(
        IEnumerable<BusListSettingsValueCompound> entries,
        ref bool hasStates,
        ref bool hasActiveState,
        ref bool hasRingingState,
        ref bool allStatesIdle)
    {
        foreach (var setting in entries)
        {
            if (!string.Equals(setting.Name, "State", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Prefers the enum text, then the string, then the raw value's text; entries where all
            // of these are blank are skipped and do not count as a state.
            var stateValue = setting.ValueEnum ?? setting.ValueString ?? setting.Value?.ToString();
            if (string.IsNullOrWhiteSpace(stateValue))
            {
                continue;
            }

            hasStates = true;

            var normalizedState = NormalizeState(stateValue);
            // Case-insensitive substring match, so any value containing "Active" counts, e.g.
            // "Call Active" normalized to "CallActive".
            if (normalizedState.Contains("Active", StringComparison.OrdinalIgnoreCase))
            {
                hasActiveState = true;
            }

            if (normalizedState.Contains("Ringing", StringComparison.OrdinalIgnoreCase))
            {
                hasRingingState = true;
            }

            // Idle needs a whole-value match after space removal, so " Idle " keeps the flag but
            // "Idle Mode" clears it.
            if (!string.Equals(normalizedState, "Idle", StringComparison.OrdinalIgnoreCase))
            {
                allStatesIdle = false;
            }
        }
    }

    /// <summary>
    /// Removes only plain spaces; tabs and other whitespace are left in place.
    /// </summary>
    private static string NormalizeState(string state)
    {
        return state.Replace(" ", string.Empty);
    }
}
