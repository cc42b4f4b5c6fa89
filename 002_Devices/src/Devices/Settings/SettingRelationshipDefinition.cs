/*
 * Pairs a list of setting registrations with precomputed descendant name sets keyed by parent
 * name.
 */
using System.Collections.Generic;

namespace LensControlService.Devices.Settings;

internal sealed record SettingRelationshipDefinition(
    IReadOnlyList<SettingRelationshipRegistration> Registrations,
    IReadOnlyDictionary<string, IReadOnlySet<string>> DescendantsByParent);
