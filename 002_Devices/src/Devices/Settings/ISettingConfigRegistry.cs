using System.Collections.Generic;
using System;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Build-phase registry that creates and wires configs. Disposing it releases them only before
    /// TransferOwnership; after the transfer the configs stay alive for the lookup registry.
    /// </summary>
    internal interface ISettingConfigRegistry : IDisposable
    {
        /// <summary>
        /// Applies atomic setting registrations in arrival order.
        /// </summary>
        void ApplyRegistrations(IReadOnlyList<SettingRelationshipRegistration> registrations);

        /// <summary>
        /// Registers one parent together with all its children in one call. Both predicates are
        /// optional and default to null.
        /// </summary>
        void RegisterParentSetting(string parentName, string[] childSettings,
            Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null);

        void RegisterChildSetting(string parentSetting, string childSetting,
            Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null);

        /// <summary>
        /// Overload for a single child. The overload below takes any sequence of children with the
        /// same parent and predicates.
        /// </summary>
        void RegisterRelationship(string parentSetting, string childSetting,
            Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null);

        void RegisterRelationship(string parentSetting, IEnumerable<string> childSettings,
            Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null);
        /// <summary>
        /// Transitions ownership of the fully-wired configs from this (build-phase) registry
        /// to a long-lived lookup registry. Call after all <see cref="ApplyRegistrations(IReadOnlyList{SettingRelationshipRegistration})"/>
        /// calls have completed. After this call the build-phase config statics remain alive,
        /// but the registry will no longer dispose them.
        /// <para>
        /// <paramref name="precomputedDescendants"/> allows callers to supply descendant maps
        /// that were pre-computed in a non-hot context (e.g. at IoC build phase). When provided,
        /// the per-setting <c>GetDescendantSettingNames()</c> cycle scan is bypassed for every
        /// descendant-routed config whose key is found in the map.
        /// </para>
        /// </summary>
        IReadOnlyList<(string Key, SettingConfigBase Config)> TransferOwnership(
            IReadOnlyDictionary<string, IReadOnlySet<string>>? precomputedDescendants = null);
    }
}
