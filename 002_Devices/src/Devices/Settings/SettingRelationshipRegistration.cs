/*
 * Describes one cached setting registration: its kind, parent name, child names and optional
 * visibility and enablement predicates.
 */
namespace LensControlService.Devices.Settings;

internal sealed record SettingRelationshipRegistration(
    SettingRelationshipRegistrationType Type,
    string ParentSettingName,
    IReadOnlyList<string> ChildSettingNames,
    Func<string, bool>? VisibilityPredicate = null,
    Func<string, bool>? EnablementPredicate = null);
