/*
 * Builds and caches the parent-to-child map that links device settings by name, along with the
 * predicates attached to each link. GetDefinition resolves a profile and returns one definition
 * per profile, which is built the first time it is asked for. BuildDefinition pairs the flat
 * registration list for that profile with a precomputed map from each parent name to all of its
 * transitive descendants. The descendant map is built in two passes: every registration, whatever
 * its registration type, first adds direct parent-to-child edges, and then a breadth-first walk
 * runs from each parent.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LensControlService.Devices.Settings;

internal static class SettingRelationshipDefinitionProvider
{
    /// <summary>
    /// Each value is wrapped in a Lazy because ConcurrentDictionary.GetOrAdd may run its value
    /// factory more than once when callers race. Only one Lazy is stored, and
    /// ExecutionAndPublication makes BuildDefinition run once for that Lazy.
    /// </summary>
    private static readonly ConcurrentDictionary<SettingRelationshipProfile, Lazy<SettingRelationshipDefinition>> definitionsByProfile = [];

    public static SettingRelationshipDefinition GetDefinition()
    {
        var profile = ResolveProfile();
        // The factory uses profileKey, the key GetOrAdd hands it, rather than capturing the local.
        // Reading Value on the stored Lazy blocks concurrent callers until the first build
        // finishes.
        return definitionsByProfile.GetOrAdd(profile, profileKey => new Lazy<SettingRelationshipDefinition>(
            () => BuildDefinition(profileKey),
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// This always yields Default, so the cache holds at most one entry.
    /// </summary>
    private static SettingRelationshipProfile ResolveProfile() => SettingRelationshipProfile.Default;

    private static SettingRelationshipDefinition BuildDefinition(SettingRelationshipProfile profile)
    {
        var registrations = CreateRegistrationsByProfile(profile);
        // The descendant map is derived only from the registrations just created, so the two parts
        // of the definition always come from the same list.
        var descendantsByParent = CreateDescendantsByParent(registrations);

        return new SettingRelationshipDefinition(registrations, descendantsByParent);
    }

    private static IReadOnlyList<SettingRelationshipRegistration> CreateRegistrationsByProfile(SettingRelationshipProfile profile)
    {
        // Each entry gives a registration type, a parent setting name, its child names, and two
        // optional predicates on the parent's string value; null means no predicate. Boolean
        // parents are matched with bool.TrueString using ordinal equality, so only "True" matches
        // and "true" does not. Some edges repeat, such as Manage All to Hold Reminder, or appear
        // both as a ParentSetting and as a ChildSetting entry; the hash sets used later remove
        // these duplicates. Any profile other than Default throws InvalidOperationException.
        return profile switch
        {
            SettingRelationshipProfile.Default => 
            [
                new(SettingRelationshipRegistrationType.ParentSetting, "Manage All", ["Calls", "Hold Reminder", "Connection"], null, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Manage All", ["Hold Reminder"], null, value => value == bool.TrueString),

                new(SettingRelationshipRegistrationType.ParentSetting, "Calls", ["Incoming Call", "Answering Call", "Active Audio Tone", "Answer/Ignore"], value => value == bool.TrueString, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Manage All", ["Calls"], null, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Calls", ["Incoming Call"], value => value == bool.TrueString, null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Calls", ["Answering Call"], value => value == bool.TrueString, null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Calls", ["Answer/Ignore"], value => value == bool.TrueString, null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Calls", ["Active Audio Tone"], value => value == bool.TrueString, null),

                new(SettingRelationshipRegistrationType.ParentSetting, "Bluetooth Enable", ["Bluetooth Autopair Enable", "Bluetooth BLE Enable"], value => value == bool.TrueString, null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Bluetooth Enable", ["Bluetooth Autopair Enable"], value => value == bool.TrueString, null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Bluetooth Enable", ["Bluetooth BLE Enable"], value => value == bool.TrueString, null),

                new(SettingRelationshipRegistrationType.ParentSetting, "Wearing Sensor", ["Active Call Audio", "Auto-Answer", "Auto-Pause Music", "Auto-Lock Call Button Mode"], null, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Wearing Sensor", ["Active Call Audio"], null, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Wearing Sensor", ["Auto-Answer"], null, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Wearing Sensor", ["Auto-Pause Music"], null, value => value == bool.TrueString),
                new(SettingRelationshipRegistrationType.ChildSetting, "Wearing Sensor", ["Auto-Lock Call Button Mode"], null, value => value == bool.TrueString),

                new(SettingRelationshipRegistrationType.ChildSetting, "Camera Tracking Mode", ["Maximum Zoom"], value => Devices.Settings.CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Camera Tracking Mode", ["Camera Movement"], value => Devices.Settings.CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Camera Tracking Mode", ["Tracking Speed"], value => Devices.Settings.CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null),
                new(SettingRelationshipRegistrationType.ChildSetting, "Camera Tracking Mode", ["Frame Size"], value => Devices.Settings.CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null),

                new(SettingRelationshipRegistrationType.ParentSetting, "Noise Exposure", ["Hours on Phone Per Day"], value => value != "No Limiting", value => value != "No Limiting"),
                new(SettingRelationshipRegistrationType.ChildSetting, "Noise Exposure", ["Hours on Phone Per Day"], value => value != "No Limiting", value => value != "No Limiting"),

                new(SettingRelationshipRegistrationType.Relationship, "InstaDock Enable", ["InstaDock Distance"], value => value == bool.TrueString, null),
                new(SettingRelationshipRegistrationType.Relationship, "Query SKU", 
                    Interfaces.Settings.SettingsConstants.WirelessRelatedSettings, 
                    null, value => !string.Equals(value, "Taa", System.StringComparison.OrdinalIgnoreCase)),

                new(SettingRelationshipRegistrationType.Relationship, "Cloud Control State", ["NIC Enable"], null, value => !string.Equals(value, "ON, TRUE", System.StringComparison.OrdinalIgnoreCase))
            ],
            _ => throw new InvalidOperationException($"Unsupported relationship profile '{profile}'.")
        };
    }

    /// <summary>
    /// Names are compared with the ordinal comparer, so they are case-sensitive. Only names that
    /// have at least one child become keys. For example, Manage All has direct children Calls, Hold
    /// Reminder and Connection, and Calls adds four more, so Manage All maps to seven descendants.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlySet<string>> CreateDescendantsByParent(
        IReadOnlyList<SettingRelationshipRegistration> registrations)
    {
        var directChildrenByParent = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var registration in registrations)
        {
            foreach (var child in registration.ChildSettingNames)
            {
                if (!directChildrenByParent.TryGetValue(registration.ParentSettingName, out var children))
                {
                    children = [];
                    directChildrenByParent.Add(registration.ParentSettingName, children);
                }

                // Add returns false for a child already recorded under this parent, and that
                // result is ignored on purpose.
                _ = children.Add(child);
            }
        }

        var descendantsByParent = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);

        foreach (var parent in directChildrenByParent.Keys)
        {
            descendantsByParent[parent] = GetAllDescendants(parent, directChildrenByParent);
        }

        return descendantsByParent;
    }

    /// <summary>
    /// Runs a breadth-first walk from settingName over the direct-child map. The starting name is
    /// not included in the result unless some path leads back to it.
    /// </summary>
    private static IReadOnlySet<string> GetAllDescendants(
        string settingName,
        IReadOnlyDictionary<string, HashSet<string>> directChildrenByParent)
    {
        var descendants = new HashSet<string>(StringComparer.Ordinal);
        var toVisit = new Queue<string>();
        toVisit.Enqueue(settingName);

        while (toVisit.Count > 0)
        {
            var current = toVisit.Dequeue();
            if (!directChildrenByParent.TryGetValue(current, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                // A name that is already collected is neither enqueued nor expanded again, which
                // keeps the walk finite if the registrations ever form a cycle.
                if (!descendants.Add(child))
                {
                    continue;
                }

                toVisit.Enqueue(child);
            }
        }

        return descendants;
    }
}
