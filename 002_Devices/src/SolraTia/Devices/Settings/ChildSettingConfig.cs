/*
 * Derives a child setting's visibility and enablement from one or more parent settings, each
 * stored with optional predicates over the parent's value as a string. A predicate that returns
 * false hides or disables the child. GetAsync reads the child and every parent from the device's
 * primary connection bus. UpdateSettingList works on an already fetched list that must carry
 * current values. Both apply one rule: the first failing enablement predicate disables the child
 * and tags it as tied to another setting, the first failing visibility predicate hides it, and the
 * loop stops once both have happened.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Concrete SettingConfig for child settings. On GetAsync, reads the parent settings
/// from the device directly to compute meta state.
/// </summary>
internal sealed class ChildSettingConfig : SettingConfigBase, IRelationshipConfig
{
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<ChildSettingConfig> logger;

    // Each entry: parent setting name + optional visibility and enablement predicates
    // evaluated against the parent's current value.
    private readonly List<(string Name, Func<string, bool>? Visibility, Func<string, bool>? Enablement)> parents;

    public ChildSettingConfig(
        string parentSetting,
        string childSetting,
        IDeviceOperations deviceOperations,
        ILogger<ChildSettingConfig> logger,
        Func<string, bool>? visibilityPredicate = null,
        Func<string, bool>? enablementPredicate = null)
        : base(childSetting)
    {
        this.deviceOperations = deviceOperations;
        this.logger = logger;
        // The list starts with the constructor's parent, and AddParent appends more; duplicate
        // names are kept and their predicates are evaluated as separate entries.
        parents = [(parentSetting, visibilityPredicate, enablementPredicate)];
    }

    /// <summary>
    /// Adds an additional parent to this child setting.
    /// </summary>
    public void AddParent(string parentSettingName, Func<string, bool>? visibilityPred, Func<string, bool>? enablementPred)
    {
        parents.Add((parentSettingName, visibilityPred, enablementPred));
    }

    public IReadOnlyList<string> GetParentSettingNames()
    {
        var names = new List<string>();
        // Ordinal, case-sensitive Distinct keeps first-seen order, so a parent added twice is
        // reported once.
        names.AddRange(parents.Select(p => p.Name).Distinct(StringComparer.Ordinal));
        return names.AsReadOnly();
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        Setting? setting;
        try
        {
            // A child the device reports as unsupported yields null before any parent is read;
            // other exceptions from this read propagate to the caller.
            setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);
        }
        catch (SettingNotSupportedException)
        {
            return null;
        }

        // Evaluate across all parents
        bool hiddenByAnyParent = false;
        bool disabledByAnyParent = false;
        foreach (var (name, visPred, enabPred) in parents)
        {
            // Both flags only go from false to true, so once both are set no remaining parent can
            // change the result.
            if (hiddenByAnyParent && disabledByAnyParent) break;
            try
            {
                var parentSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name);
                var parentValueStr = parentSetting?.Value?.ToString();
                if (parentValueStr != null)
                {
                    // hiddenByAnyParent is the flag this enablement branch sets, so only the first
                    // failing enablement predicate edits Meta; e.g. parent value "Off" with
                    // predicate v => v == "On" disables the child.
                    if (!hiddenByAnyParent && enabPred != null && !enabPred(parentValueStr))
                    {
                        setting.Meta.Enabled = false;
                        // Union merges the status into the existing set, so a status that is
                        // already present is not added a second time.
                        setting.Meta.Statuses = setting.Meta.Statuses.Union([SettingStatus.EnabledTiedToAnotherSetting]);
                        hiddenByAnyParent = true;
                    }
                    // disabledByAnyParent is the flag this visibility branch sets, guarding the
                    // same first-failure-only rule for Visible.
                    if (!disabledByAnyParent && visPred != null && !visPred(parentValueStr))
                    {
                        setting.Meta.Visible = false;
                        disabledByAnyParent = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed parent read only skips that parent; the loop continues and the child
                // keeps whatever state earlier parents applied.
                logger.LogDebug(ex, "Could not read parent settings for '{SettingName}', falling back to child setting without parent state.", SettingName);
            }
        }

        return setting;
    }


    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Without current values the parents' values are unknown, so the list is left untouched.
        if (!includesCurrentValues)
            return;

        var childSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (childSetting is null)
            return;

        // Evaluate across all parents
        bool hiddenByAnyParent = false;
        bool disabledByAnyParent = false;
        foreach (var (name, visPred, enabPred) in parents)
        {
            if (hiddenByAnyParent && disabledByAnyParent) break;
            // A parent missing from the list or with a null value is skipped; unlike GetAsync,
            // this path makes no device reads.
            var parentSetting = existingSettings.FirstOrDefault(s => s.Name == name);
            if (parentSetting?.Value?.ToString() is { } parentValueStr)
            {
                if (!hiddenByAnyParent && enabPred != null && !enabPred(parentValueStr))
                {
                    childSetting.Meta.Enabled = false;
                    childSetting.Meta.Statuses = childSetting.Meta.Statuses.Union([SettingStatus.EnabledTiedToAnotherSetting]);
                    hiddenByAnyParent = true;
                }
                if (!disabledByAnyParent && visPred != null && !visPred(parentValueStr))
                {
                    childSetting.Meta.Visible = false;
                    disabledByAnyParent = true;
                }
            }
        }
    }
}
