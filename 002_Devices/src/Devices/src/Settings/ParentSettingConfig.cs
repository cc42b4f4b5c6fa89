using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// A setting that drives the visibility and enablement of its children, can itself be constrained
/// by its own parents, and is reported disabled whenever any child or recorded descendant is
/// policy-locked.
/// </summary>
internal sealed class ParentSettingConfig : SettingConfigBase, IRelationshipConfig
{
    private const string ReadSelfForOwnParentEvaluationFailureMessage = "Could not read setting '{SettingName}' while evaluating parent-driven visibility and enablement, hiding it.";
    private const string ReadSelfForPolicyLockFailureMessage = "Could not read setting '{SettingName}' while applying child policy lock, hiding it.";
    private readonly IDeviceOperations deviceOperations;
    private readonly ILockedSettingsStorage? lockedSettingsStorage;
    private readonly ILogger<ParentSettingConfig> logger;
    private readonly Func<string, bool>? visibilityPredicate;
    private readonly Func<string, bool>? enablementPredicate;

    /// <summary>
    /// This holds the last value that was pushed to children, stored as its string form. While it
    /// is null, the next change always counts as new.
    /// </summary>
    private object? previousValue = null;
    private bool? previousEnablement;
    /// <summary>
    /// Each child has its own predicates. A null predicate falls back to the class-level one when
    /// the child is updated.
    /// </summary>
    private readonly Dictionary<string, (Func<string, bool>?, Func<string, bool>?)> children;
    private readonly List<(string, Func<string, bool>?, Func<string, bool>?)> ownParents = [];
    /// <summary>
    /// This starts empty so HasLockedChild checks only direct children until SetDescendants is
    /// called.
    /// </summary>
    private IReadOnlySet<string> descendants = new HashSet<string>();

    /// <summary>
    /// Initializes a new <see cref="ParentSettingConfig"/> with the setting name, the device operations for the device setting, and the device settings.
    /// </summary>
    /// <param name="settingName">The name of this setting.</param>
    /// <param name="deviceOperations">The <see cref="IDeviceOperations"/> that allow gets and sets for settings.</param>
    /// <param name="childSettingNames">The names of the child settings.</param>
    /// <param name="logger">The logger to use.</param>
    /// <param name="lockedSettingsStorage">Optional storage of locked settings to determine whether this parent should be hidden/disabled.</param>
    /// <param name="visibilityPredicate">An optional predicate whose result will determine the visibility of the child settings on this config.</param>
    /// <param name="enablementPredicate">An optional predicate whose result will determine the enablement of the child settings on this config.</param>
    public ParentSettingConfig(string settingName, IDeviceOperations deviceOperations, List<string> childSettingNames, ILogger<ParentSettingConfig> logger, ILockedSettingsStorage? lockedSettingsStorage = null, Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.lockedSettingsStorage = lockedSettingsStorage;
        // Children named here start with no own predicates, so the constructor predicates apply to
        // them. AddChild can later replace an entry.
        children = childSettingNames.ToDictionary(n => n, _ => ((Func<string, bool>?)null, (Func<string, bool>?)null));
        this.logger = logger;
        this.visibilityPredicate = visibilityPredicate;
        this.enablementPredicate = enablementPredicate;
    }

    /// <summary>
    /// Initializes a new <see cref="ParentSettingConfig"/> with the setting name, the device operations for the device setting, and the device settings.
    /// </summary>
    /// <param name="settingName">The name of this setting.</param>
    /// <param name="deviceOperations">The <see cref="IDeviceOperations"/> that allow gets and sets for settings.</param>
    /// <param name="logger">The logger to use.</param>
    /// <param name="lockedSettingsStorage">Optional storage of locked settings to determine whether this parent should be hidden/disabled.</param>
    public ParentSettingConfig(string settingName, IDeviceOperations deviceOperations, ILogger<ParentSettingConfig> logger, ILockedSettingsStorage? lockedSettingsStorage = null) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.lockedSettingsStorage = lockedSettingsStorage;
        // This overload sets no class-level predicates, so a child added without its own
        // predicates keeps its visibility and enablement.
        children = [];
        this.logger = logger;
    }

    /// <summary>
    /// Adds a parent that can set the enabled/disabled and visibility of this setting.
    /// </summary>
    /// <param name="parentSettingName">The parent setting that contains the values to manipulate.</param>
    /// <param name="visibilityPred">An optional predicate whose result will determine setting visibility.</param>
    /// <param name="enablementPred">An optional predicate whose result will determine setting enabled/disabled status.</param>
    public void AddParent(string parentSettingName, Func<string, bool>? visibilityPred, Func<string, bool>? enablementPred)
    {
        ownParents.Add((parentSettingName, visibilityPred, enablementPred));
    }

    /// <summary>
    /// Adds a child to the list that this setting should publish changes to.
    /// </summary>
    /// <param name="childName">The name of the setting that should have its enablement/visibility changed.</param>
    /// <param name="visibilityPredicate">An optional predicate whose result will determine the visibility of the child settings on this config.</param>
    /// <param name="enablementPredicate">An optional predicate whose result will determine the enablement of the child settings on this config.</param>
    public void AddChild(string childName, Func<string, bool>? visibilityPredicate = null, Func<string, bool>? enablementPredicate = null)
    {
        // The indexer overwrites an existing child's predicates instead of throwing on a duplicate
        // name.
        children[childName] = (visibilityPredicate, enablementPredicate);
    }

    /// <summary>
    /// Sets the recursive descendants of this parent setting as known to the device adapter.
    /// This is needed because the chain of dependents is not guaranteed to only travel one level deep, so we need to check all descendants in order to enable/disable them correctly.
    /// </summary>
    /// <param name="settingDescendants">A read-only set of the recursive descendant names as known by the <see cref="Adapters.DeviceAdapter"/> after it has constructed its settings list.</param>
    internal void SetDescendants(IReadOnlySet<string> settingDescendants)
    {
        descendants = settingDescendants;
    }

    /// <summary>
    /// Gets all parent setting names for this parent.
    /// </summary>
    /// <returns>A list of the parent setting names.</returns>
    public IReadOnlyList<string> GetParentSettingNames()
    {
        List<string> retVal = [];

        // AddParent may register the same parent more than once with different predicates, so
        // names are de-duplicated with an ordinal comparison.
        retVal.AddRange(ownParents.Select(p => p.Item1).Distinct(StringComparer.Ordinal));

        return retVal.AsReadOnly();
    }

    /// <summary>
    /// Processes the setting change for this setting config.
    /// </summary>
    /// <param name="changedSetting">The changed setting to process changes for.</param>
    /// <param name="device">The device that this setting config belongs to.</param>
    /// <returns>A task that represents the processed changed setting.</returns>
    public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        string? valueString = changedSetting.Value?.ToString();
        bool valueChanged = true;
        // If either value is null, the setting counts as changed. When both strings parse as bool
        // they are compared as bools, otherwise as ordinal strings. For example, "True" after
        // "true" is not a change, but "On" after "on" is.
        if (previousValue is not null && valueString is not null)
        {
            valueChanged = bool.TryParse(valueString, out bool valueCurrentBool) && bool.TryParse(previousValue?.ToString(), out bool valuePreviousBool)
                ? valueCurrentBool != valuePreviousBool
                : valueString != previousValue?.ToString();
        }

        // A flip in this setting's enablement alone still triggers propagation, because children
        // combine their enablement with the parent's.
        if (previousEnablement != null)
        {
            valueChanged = (changedSetting.Meta.Enabled != previousEnablement.GetValueOrDefault()) || valueChanged;
        }

        if (!valueChanged)
        {
            return changedSetting;
        }

        // The new state is recorded before any child is read, so an exception thrown later still
        // leaves this value counted as seen.
        previousValue = valueString;
        previousEnablement = changedSetting.Meta.Enabled;

        foreach (KeyValuePair<string, (Func<string, bool>?, Func<string, bool>?)> child in children)
        {
            (string childName, (Func<string, bool>? childVisibility, Func<string, bool>? childEnablement)) = child;

            Setting? childSetting = null;

            try
            {
                // Only SettingNotSupportedException is handled here. Any other exception from the
                // read propagates to the caller.
                childSetting = await device.GetSettingAsync(childName, default);
            }
            catch (SettingNotSupportedException e)
            {
                // Setting not supported by this device — skip it.
                logger.LogDebug(e, "Setting '{ChildName}' not supported by this device, skipping.", childName);
            }

            if (childSetting is not null)
            {
                UpdateChildEnablementAndVisibility(childSetting, changedSetting, childVisibility, childEnablement);

                InvokeSettingChanged(childSetting);
            }

            childSetting = null;
        }

        // The overlay runs after the children are published, so the parent's own
        // DisabledByChildLocked state never feeds into the children's enablement.
        ApplyChildPolicyOverlay(changedSetting, device);
        return changedSetting;
    }

    /// <summary>
    /// Gets all of the values for the setting for the desired device.
    /// </summary>
    /// <param name="deviceId">The id of the device to get the setting for.</param>
    /// <param name="device">The attached device that belongs to the UeC device.</param>
    /// <returns>A task containing a list of <see cref="Setting"/>s.</returns>
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        bool hasLockedChild = HasLockedChild(device);

        // With no own parents and no locked child, the plain base read is enough.
        if (ownParents.Count == 0 && !hasLockedChild)
        {
            return await base.GetAsync(deviceId, device);
        }

        if (ownParents.Count == 0 && hasLockedChild)
        {
            // With no own parents but a locked child, the setting is still read and then forced
            // disabled. If the read fails, a hidden setting is returned instead.
            return await TryGetPolicyLockedSelfAsync(device);
        }

        Setting? retVal = await TryGetSelfSettingAsync(device, ReadSelfForOwnParentEvaluationFailureMessage);
        if (retVal is null)
        {
            // When this setting cannot be read, a hidden, disabled setting is returned. The
            // overlay can still add the child-lock status to it.
            Setting hiddenSetting = CreateHiddenSetting();
            ApplyChildPolicyOverlay(hiddenSetting, device);
            return hiddenSetting;
        }

        bool anyParentSucceeded = await ApplyAncestorSettingConstraintsAsync(retVal, device);

        // This branch is also taken when every parent is missing from the device metadata. The
        // constraints are discarded by re-reading the setting, and a failure of that read is not
        // caught.
        if (!anyParentSucceeded)
        {
            logger.LogWarning("Could not read any parent settings for '{SettingName}', falling back to device default.", SettingName);
            retVal = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, default);
        }

        ApplyChildPolicyOverlay(retVal, device);
        return retVal;
    }

    /// <summary>
    /// Updates the setting in the given list of settings for the device.
    /// </summary>
    /// <param name="deviceId">The id of the device to update the setting for.</param>
    /// <param name="device">The attached device for updating the settings from.</param>
    /// <param name="existingSettings">The existing list of settings that already exist for the device.</param>
    /// <param name="includesCurrentValues">Whether the given list of settings already has current values in it or not.</param>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        Setting? setting = existingSettings.FirstOrDefault(s => s.Name == SettingName);

        // Ancestor constraints go first so that a parent disabled by its own ancestors disables
        // its children too. A null setting leaves both steps as no-ops.
        ApplyAncestorConstraintsFromSettingList(setting, existingSettings);

        UpdateChildrenFromSettingList(setting, existingSettings);

        if (setting is not null)
        {
            ApplyChildPolicyOverlay(setting, device);
        }
    }

    /// <summary>
    /// Updates the constraints of the setting based on its parents.
    /// </summary>
    /// <param name="self">The setting to update the constraints of.</param>
    /// <param name="existingSettings">The existing setting list to read the parent settings from.</param>
    private void ApplyAncestorConstraintsFromSettingList(Setting? self, List<Setting> existingSettings)
    {
        if (ownParents.Count == 0 || self is null)
        {
            return;
        }

        bool enablementDisabled = false;
        bool visibilityHidden = false;
        // The first failing parent decides each flag, and the loop stops once both are set. A
        // parent that is absent or has a null value never constrains. These steps only clear
        // Enabled and Visible and never set them back.
        foreach ((string name, Func<string, bool>? visibilityPred, Func<string, bool>? enablementPred) in ownParents)
        {
            if (enablementDisabled && visibilityHidden)
            {
                break;
            }

            Setting? parent = existingSettings.FirstOrDefault(s => s.Name == name);
            if (parent is null)
            {
                continue;
            }

            string? valueString = parent.Value?.ToString();
            if (valueString is null)
            {
                continue;
            }

            if (!enablementDisabled && enablementPred is not null && !enablementPred(valueString))
            {
                self.Meta.Enabled = false;
                // Union removes duplicates, so evaluating again does not repeat the status.
                self.Meta.Statuses = self.Meta.Statuses.Union([SettingStatus.DisabledByParent]);
                enablementDisabled = true;
            }

            if (!visibilityHidden && visibilityPred is not null && !visibilityPred(valueString))
            {
                self.Meta.Visible = false;
                visibilityHidden = true;
            }
        }
    }

    /// <summary>
    /// Updates the children enablement and visibility.
    /// </summary>
    /// <param name="parentSetting">The parent setting whose constraints to apply to children.</param>
    /// <param name="existingSettings">The existing settings list.</param>
    private void UpdateChildrenFromSettingList(Setting? parentSetting, List<Setting> existingSettings)
    {
        foreach (KeyValuePair<string, (Func<string, bool>?, Func<string, bool>?)> child in children)
        {
            (string childName, (Func<string, bool>? childVisibilityPredicate, Func<string, bool>? childEnablementPredicate)) = child;

            Setting? childSetting = existingSettings.FirstOrDefault(s => s.Name == childName);

            if (childSetting is null)
            {
                continue;
            }

            UpdateChildEnablementAndVisibility(childSetting, parentSetting, childVisibilityPredicate, childEnablementPredicate);
        }
    }

    /// <summary>
    /// Returns whether any direct child or recursive dependent descendant is locked.
    /// </summary>
    /// <param name="device">The attached device.</param>
    /// <returns><see langword="true"/> if the parent should be treated as policy-locked; otherwise <see langword="false"/>.</returns>
    private bool HasLockedChild(IAttachedDevice device)
    {
        if (lockedSettingsStorage is null)
        {
            return false;
        }

        // Direct children are checked first, and descendants may overlap with them. Any stops at
        // the first locked name.
        if (children.Keys.Any(childName => lockedSettingsStorage.IsLocked(device.DeviceId, childName)))
        {
            return true;
        }

        if (descendants.Any(descendant => lockedSettingsStorage.IsLocked(device.DeviceId, descendant)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Attempts to return the parent's own setting state but always marks it disabled because one of its children is policy-locked.
    /// </summary>
    /// <param name="device">The attached device.</param>
    /// <returns>The resulting setting.</returns>
    private async Task<Setting> TryGetPolicyLockedSelfAsync(IAttachedDevice device)
    {
        // A failed read still ends up disabled and tagged, but hidden.
        Setting? setting = await TryGetSelfSettingAsync(device, ReadSelfForPolicyLockFailureMessage) ?? CreateHiddenSetting();
        setting.Meta.Enabled = false;
        setting.Meta.Statuses = setting.Meta.Statuses.Union([SettingStatus.DisabledByChildLocked]);
        return setting;
    }

    /// <summary>
    /// Gets this setting from the device, logging and swallowing any read failure.
    /// </summary>
    /// <param name="device">The attached device.</param>
    /// <param name="failureMessage">The warning message template used when logging a read failure.</param>
    /// <returns>The retrieved setting, or <see langword="null"/> if the read failed.</returns>
    private async Task<Setting?> TryGetSelfSettingAsync(IAttachedDevice device, string failureMessage)
    {
        try
        {
            return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, default);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, failureMessage, SettingName);
            return null;
        }
    }

    /// <summary>
    /// Applies enablement/visibility constraints from each parent setting to the retrieved setting.
    /// </summary>
    /// <param name="self">The retrieved setting to constrain.</param>
    /// <param name="device">The attached device.</param>
    /// <returns><see langword="true"/> if at least one parent was readable; otherwise <see langword="false"/>.</returns>
    private async Task<bool> ApplyAncestorSettingConstraintsAsync(Setting self, IAttachedDevice device)
    {
        List<Setting> settingsMetadata = await device.GetSettingsMetadataAsync(default);

        bool enablementDisabled = false;
        bool visibilityHidden = false;
        bool anyParentSucceeded = false;
        foreach ((string name, Func<string, bool>? visibilityPred, Func<string, bool>? enablementPred) in ownParents)
        {
            if (enablementDisabled && visibilityHidden)
            {
                break;
            }

            // A parent absent from the device metadata is skipped without a read and does not
            // count toward success.
            if (!settingsMetadata.Any(s => s.Name == name))
            {
                continue;
            }

            Setting parent;
            try
            {
                parent = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, default);
                // This is set before the value check, so a readable parent with a null value still
                // counts as success.
                anyParentSucceeded = true;
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Could not read parent setting '{ParentSettingName}' for '{SettingName}', skipping this parent.", name, SettingName);
                continue;
            }

            string? valueString = parent.Value?.ToString();
            if (valueString is null)
            {
                continue;
            }

            if (!enablementDisabled && enablementPred is not null && !enablementPred(valueString))
            {
                self.Meta.Enabled = false;
                self.Meta.Statuses = self.Meta.Statuses.Union([SettingStatus.DisabledByParent]);
                enablementDisabled = true;
            }

            if (!visibilityHidden && visibilityPred is not null && !visibilityPred(valueString))
            {
                self.Meta.Visible = false;
                visibilityHidden = true;
            }
        }

        return anyParentSucceeded;
    }

    /// <summary>
    /// Creates an empty setting with all visibility and enablement metadata set to <see langword="false"/>, used when the underlying setting cannot be read.
    /// </summary>
    /// <returns>The hidden setting.</returns>
    private Setting CreateHiddenSetting()
    {
        return new Setting
        {
            Name = SettingName,
            Meta = new BusListSettingsMetadata
            {
                Visible = false,
                Enabled = false,
            },
        };
    }

    /// <summary>
    /// Applies a child-policy overlay to a resolved parent setting.
    /// <para>
    /// When any direct child is locked, the parent's visibility is preserved (so that the UI can still match it to a <c>Parent</c> section) and it is reported as disabled with <see cref="SettingStatus.DisabledByChildLocked"/>.
    /// The child settings themselves are not modified since they report their own lock status.
    /// </para>
    /// </summary>
    /// <param name="setting">The setting to mutate.</param>
    /// <param name="device">The attached device.</param>
    private void ApplyChildPolicyOverlay(Setting setting, IAttachedDevice device)
    {
        if (!HasLockedChild(device))
        {
            return;
        }

        setting.Meta.Enabled = false;
        setting.Meta.Statuses = setting.Meta.Statuses.Union([SettingStatus.DisabledByChildLocked]);
    }

    /// <summary>
    /// Gets the child settings from this instance.
    /// </summary>
    /// <returns>The child settings names.</returns>
    public IEnumerable<string> GetChildSettingNames()
    {
        return children.Keys;
    }

    private void UpdateChildEnablementAndVisibility(Setting childSetting, Setting? parentSetting,
        Func<string, bool>? childVisibilityPredicate = null, Func<string, bool>? childEnablementPredicate = null)
    {
        if (parentSetting is null)
        {
            return;
        }

        string? parentValue = parentSetting.Value?.ToString();

        // A per-child predicate replaces the class-level one; the two are never combined.
        Func<string, bool>? visibilityPred = childVisibilityPredicate ?? visibilityPredicate;
        Func<string, bool>? enablementPred = childEnablementPredicate ?? enablementPredicate;

        if (visibilityPred is not null)
        {
            // Visibility is assigned in both directions, so a child can become visible again. A
            // null parent value reaches the predicate as null.
            childSetting.Meta.Visible = visibilityPred(parentValue!);
        }

        if (enablementPred is not null &&
        !childSetting.Meta.Statuses.Contains(SettingStatus.DisabledByChildLocked))
        {
            // Disablement cascades down. For example, if the predicate returns true but the parent
            // is disabled, the child becomes disabled and gets DisabledByParent.
            childSetting.Meta.Enabled = enablementPred(parentValue!) && parentSetting.Meta.Enabled;

            if (!childSetting.Meta.Enabled)
            {
                childSetting.Meta.Statuses = childSetting.Meta.Statuses.Union([SettingStatus.DisabledByParent]);
            }
        }
    }
}
