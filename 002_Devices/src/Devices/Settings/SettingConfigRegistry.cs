/*
 * Builds a name-keyed map of parent and child setting configs from relationship registrations,
 * then hands the whole map off. Callers either feed a list of cached registrations through
 * ApplyRegistrations or call the Register methods directly. Each path creates or extends a
 * ParentSettingConfig or ChildSettingConfig in the shared settingConfigs dictionary, and a parent
 * name can also take parents of its own. TransferOwnership must come after registration: it gives
 * every parent its full descendant set, returns the configs and empties the dictionary, so a later
 * Dispose only disposes configs still held.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

internal sealed class SettingConfigRegistry : ISettingConfigRegistry, IDisposable
{
    /// <summary>
    /// One config per setting name; a name first registered as a parent stays a ParentSettingConfig
    /// even when later linked as a child, because AddParent extends it in place.
    /// </summary>
    private readonly Dictionary<string, SettingConfigBase> settingConfigs = [];
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Optional, and handed only to ParentSettingConfig instances, never to child configs.
    /// </summary>
    private readonly ILockedSettingsStorage? lockedSettingsStorage;
    private readonly ILogger<SettingConfigRegistry> logger;
    /// <summary>
    /// The per-type loggers are created once here and shared by every config of that type that this
    /// registry builds.
    /// </summary>
    private readonly ILogger<ParentSettingConfig> parentSettingLogger;
    private readonly ILogger<ChildSettingConfig> childSettingLogger;

    public SettingConfigRegistry(
        IDeviceOperations deviceOperations,
        ILoggerFactory loggerFactory,
        ILockedSettingsStorage? lockedSettingsStorage = null)
    {
        this.deviceOperations = deviceOperations;
        this.lockedSettingsStorage = lockedSettingsStorage;
        logger = loggerFactory.CreateLogger<SettingConfigRegistry>();
        parentSettingLogger = loggerFactory.CreateLogger<ParentSettingConfig>();
        childSettingLogger = loggerFactory.CreateLogger<ChildSettingConfig>();
    }

    /// <summary>
    /// Registrations are replayed in list order, so a ChildSetting entry that follows a
    /// ParentSetting entry for the same name extends that parent through AddParent instead of
    /// creating a child config.
    /// </summary>
    public void ApplyRegistrations(IReadOnlyList<SettingRelationshipRegistration> registrations)
    {
        foreach (var registration in registrations)
        {
            switch (registration.Type)
            {
                case SettingRelationshipRegistrationType.ParentSetting:
                    // The child names are copied into a new array because RegisterParentSetting
                    // takes string[]; a second entry for an already registered parent name is
                    // logged and its new config discarded.
                    RegisterParentSetting(
                        registration.ParentSettingName,
                        [.. registration.ChildSettingNames],
                        registration.VisibilityPredicate,
                        registration.EnablementPredicate);
                    break;

                case SettingRelationshipRegistrationType.ChildSetting:
                    // An empty child list leaves nothing to attach the predicates to, so the entry
                    // is logged and skipped instead of creating anything.
                    if (registration.ChildSettingNames.Count == 0)
                    {
                        logger.LogError(
                            "Cached child registration for parent '{ParentSettingName}' does not contain a child setting.",
                            registration.ParentSettingName);
                        continue;
                    }

                    // Each child gets its own link to the same parent and shares this entry's
                    // predicates.
                    foreach (var childSetting in registration.ChildSettingNames)
                    {
                        RegisterChildSetting(
                            registration.ParentSettingName,
                            childSetting,
                            registration.VisibilityPredicate,
                            registration.EnablementPredicate);
                    }
                    break;

                case SettingRelationshipRegistrationType.Relationship:
                    // This binds the IEnumerable overload, which links both sides and still
                    // creates the parent when the child list is empty.
                    RegisterRelationship(
                        registration.ParentSettingName,
                        registration.ChildSettingNames,
                        registration.VisibilityPredicate,
                        registration.EnablementPredicate);
                    break;

                default:
                    // Unknown types are logged and skipped, so the rest of the list still applies.
                    logger.LogError(
                        "Unsupported cached registration type '{RegistrationType}' for parent '{ParentSettingName}'.",
                        registration.Type,
                        registration.ParentSettingName);
                    break;
            }
        }
    }

    /// <summary>
    /// Builds a parent whose children are fixed up front; unlike GetOrCreateParent it never reuses
    /// an existing entry, so a second call for the same name keeps the first config and disposes
    /// the new one.
    /// </summary>
    public void RegisterParentSetting(string parentName, string[] childSettings, Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null)
    {
        var config = new ParentSettingConfig(
            parentName,
            deviceOperations,
            [.. childSettings],
            parentSettingLogger,
            lockedSettingsStorage,
            visibilityPredicate,
            enablementPredicate);
        Register(parentName, config);
    }

    /// <summary>
    /// Attaches only the child side, so the parent's config is not told about this child. An
    /// existing entry of an incompatible type is logged and ignored here, whereas
    /// RegisterChildForParent throws in that case.
    /// </summary>
    public void RegisterChildSetting(string parentSetting, string childSetting, Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null)
    {
        // If child setting already exists, add parent to it
        if (settingConfigs.TryGetValue(childSetting, out var existingConfig))
        {
            if (existingConfig is ChildSettingConfig childConfig)
            {
                childConfig.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
                return;
            }

            if (existingConfig is ParentSettingConfig parentConfigAsChild)
            {
                // This parent can also act as a child elsewhere.
                parentConfigAsChild.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
                return;
            }

            logger.LogError(
                "Attempted to register child setting for '{SettingName}', but it is already registered as an incompatible type.",
                childSetting);
            return;
        }

        // Create new child setting config
        var config = new ChildSettingConfig(parentSetting, childSetting, deviceOperations, childSettingLogger, visibilityPredicate, enablementPredicate);
        Register(childSetting, config);
    }

    /// <summary>
    /// Links both sides: the parent lists the child and the child records the parent, each with the
    /// same predicates. Getting the parent first means a name already held by a ChildSettingConfig
    /// throws before any child link is made.
    /// </summary>
    public void RegisterRelationship(string parentSetting, string childSetting, Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null)
    {
        var parentConfig = GetOrCreateParent(parentSetting);

        // Add child to parent, with predicates scoped to this relationship.
        parentConfig.AddChild(childSetting, visibilityPredicate, enablementPredicate);

        // Register child setting with its parent, again scoped to this relationship.
        RegisterChildForParent(parentSetting, childSetting, visibilityPredicate, enablementPredicate);
    }

    public void RegisterRelationship(string parentSetting, IEnumerable<string> childSettings, Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null)
    {
        // Records whether the sequence yielded anything, since an empty one would otherwise leave
        // the parent unregistered.
        var registeredAnyChild = false;
        foreach (var childSetting in childSettings)
        {
            registeredAnyChild = true;
            RegisterRelationship(parentSetting, childSetting, visibilityPredicate, enablementPredicate);
        }

        if (!registeredAnyChild)
        {
            GetOrCreateParent(parentSetting);
        }
    }

    /// <summary>
    /// A parent created here starts with no children and no predicates; children are added
    /// afterwards through AddChild.
    /// </summary>
    private ParentSettingConfig GetOrCreateParent(string parentSetting)
    {
        if (!settingConfigs.TryGetValue(parentSetting, out var existingConfig))
        {
            var parentConfig = new ParentSettingConfig(parentSetting, deviceOperations, parentSettingLogger, lockedSettingsStorage);
            settingConfigs.Add(parentSetting, parentConfig);
            return parentConfig;
        }

        // Throws instead of only logging, so a relationship is never half-registered against a
        // config that cannot hold children.
        if (existingConfig is not ParentSettingConfig config)
        {
            logger.LogError("Attempted to register relationship for parent '{SettingName}', but it is already registered as an incompatible type.", parentSetting);
            throw new InvalidOperationException($"Setting '{parentSetting}' is already registered as '{existingConfig.GetType().Name}' and cannot also be used as a parent.");
        }

        return config;
    }

    /// <summary>
    /// Registers a child setting with its parent setting.
    /// If the child setting already exists as a child, adds the parent to its list.
    /// Otherwise, creates a new child setting config.
    /// </summary>
    /// <param name="parentSetting">The parent setting name.</param>
    /// <param name="childSetting">The child setting name.</param>
    /// <param name="visibilityPredicate">Optional predicate that determines if the child should be visible when the parent value matches.</param>
    /// <param name="enablementPredicate">Optional predicate that determines if the child should be enabled when the parent value matches.</param>
    private void RegisterChildForParent(string parentSetting, string childSetting, Func<string, bool>? visibilityPredicate, Func<string, bool>? enablementPredicate)
    {
        // If child setting already exists, add parent to it
        if (settingConfigs.TryGetValue(childSetting, out var existingConfig))
        {
            if (existingConfig is ChildSettingConfig childConfig)
            {
                childConfig.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
                return;
            }

            if (existingConfig is ParentSettingConfig parentConfigAsChild)
            {
                // This parent can also act as a child elsewhere.
                parentConfigAsChild.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
                return;
            }

            logger.LogError(
                "Attempted to register relationship for child '{SettingName}', but it is already registered as an incompatible type.",
                childSetting);
            throw new InvalidOperationException($"Setting '{childSetting}' is already registered as '{existingConfig.GetType().Name}' and cannot also be used as a child.");
        }

        // Create new child setting config
        var config = new ChildSettingConfig(parentSetting, childSetting, deviceOperations, childSettingLogger, visibilityPredicate, enablementPredicate);
        // Add cannot hit a duplicate key here because TryGetValue above just found no entry under
        // this name.
        settingConfigs.Add(childSetting, config);
    }

    public IEnumerable<(string SettingName, SettingConfigBase Config)> GetAllConfigs()
    {
        // The projection is lazy over the live dictionary, so its results reflect the map at
        // enumeration time and are empty after TransferOwnership.
        return settingConfigs.Select(kvp => (kvp.Key, kvp.Value));
    }

    /// <summary>
    /// Computes all descendants of a given setting (direct and indirect children).
    /// </summary>
    private IReadOnlySet<string> GetAllDescendants(string settingName)
    {
        // Breadth-first walk over ParentSettingConfig child lists. For A with child B and B with
        // child C, the result is {B, C}. A child name with no config, or one held by a
        // ChildSettingConfig, is kept but not expanded; the start name appears only if a cycle
        // leads back to it.
        var descendants = new HashSet<string>();
        var toProcess = new Queue<string>();
        toProcess.Enqueue(settingName);

        while (toProcess.Count > 0)
        {
            var current = toProcess.Dequeue();
            if (settingConfigs.TryGetValue(current, out var config))
            {
                if (config is ParentSettingConfig parentConfig)
                {
                    foreach (var child in parentConfig.GetChildSettingNames())
                    {
                        // Only newly seen names are queued, which keeps a cycle from looping
                        // forever.
                        if (descendants.Add(child)) // Returns false if already exists
                        {
                            toProcess.Enqueue(child);
                        }
                    }
                }
            }
        }

        return descendants;
    }

    /// <summary>
    /// Descendants are set on every parent before the dictionary is cleared, because
    /// GetAllDescendants reads settingConfigs.
    /// </summary>
    public IReadOnlyList<(string Key, SettingConfigBase Config)> TransferOwnership(IReadOnlyDictionary<string, IReadOnlySet<string>>? precomputedDescendants = null)
    {
        // Compute descendants for all parents once, caching the results
        var descendantCache = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);

        foreach (var (parentName, config) in settingConfigs)
        {
            if (config is ParentSettingConfig parentConfig)
            {
                // Use precomputed descendants if available
                if (precomputedDescendants != null && precomputedDescendants.TryGetValue(parentName, out var precomputed))
                {
                    // Precomputed sets take precedence and are used as given, without being
                    // checked against the registered configs.
                    parentConfig.SetDescendants(precomputed);
                }
                else if (!descendantCache.TryGetValue(parentName, out var descendants))
                {
                    // Compute and cache
                    descendants = GetAllDescendants(parentName);
                    descendantCache.Add(parentName, descendants);
                    parentConfig.SetDescendants(descendants);
                }
                else
                {
                    parentConfig.SetDescendants(descendants);
                }
            }
        }

        // The list is built before Clear so the returned pairs survive it; after this, this
        // registry's Dispose no longer reaches these configs.
        var configsToTransfer = settingConfigs.Select(kvp => (kvp.Key, kvp.Value)).ToList();
        settingConfigs.Clear();
        return configsToTransfer;
    }

    private void Register(string settingName, SettingConfigBase config)
    {
        // On a duplicate the first config is kept, and the rejected one is disposed here since
        // nothing else holds it.
        if (settingConfigs.ContainsKey(settingName))
        {
            logger.LogError("Attempted to register setting config for '{SettingName}', but it is already registered.", settingName);
            config.Dispose();
            return;
        }
        settingConfigs.Add(settingName, config);
    }

    public void Dispose()
    {
        // Only configs still held are disposed, so after TransferOwnership this disposes nothing.
        foreach (var config in settingConfigs.Values)
        {
            config.Dispose();
        }
        settingConfigs.Clear();
    }
}
