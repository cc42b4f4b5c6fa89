using LensControlService.ValnenexDeviceApi;
using LensControlService.Devices.Device;
using DeviceLibraries = LensControlService.DeviceLibraries;
using Utilities = LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Composite setting config that layers a specialized setting handler on top of a relationship handler.
/// </summary>
/// <remarks>
/// Language is the only current case. Built by the settings factory for setting names that exist in
/// both <see cref="RelationshipSettingFactory.ParentSettingsMap"/> (its parent settings) and
/// <see cref="SpecializedSettingFactory"/> (its language-pack behavior). The relationship config owns
/// parent/child gating; the specialized config owns language-specific presentation and set behavior.
/// </remarks>
internal sealed class MergedSettingConfig : SettingConfigBase, IRelationshipConfig
{
	private readonly SettingConfigBase relationshipConfig;
	private readonly SettingConfigBase specializedConfig;

	public MergedSettingConfig(string settingName, SettingConfigBase relationshipConfig, SettingConfigBase specializedConfig)
		: base(settingName)
	{
		this.relationshipConfig = relationshipConfig;
		this.specializedConfig = specializedConfig;
		// Events from both halves are re-raised as this config's SettingChanged. Dispose removes
		// these handlers.
		this.relationshipConfig.SettingChanged += InvokeSettingChanged;
		this.specializedConfig.SettingChanged += InvokeSettingChanged;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		// Both halves are always read, specialized first. Side effects of the specialized read,
		// such as language events, happen even when the relationship read returns null.
		Setting? specializedSetting = await specializedConfig.GetAsync(deviceId, device);
		Setting? relationshipSetting = await relationshipConfig.GetAsync(deviceId, device);

		// When either half returns null, the other half's setting is returned unmerged.
		if (specializedSetting is null)
		{
			return relationshipSetting;
		}

		if (relationshipSetting is null)
		{
			return specializedSetting;
		}

		// Apply relationship's Enabled and Visible
		specializedSetting.Meta.Enabled = relationshipSetting.Meta.Enabled;
		// Enabled and Visible are written onto the specialized setting's Meta in place, with the
		// relationship values taking precedence.
		specializedSetting.Meta.Visible = relationshipSetting.Meta.Visible;

		// Add all statuses from relationship's setting
		specializedSetting.Meta.Statuses = specializedSetting.Meta.Statuses.Union(relationshipSetting.Meta.Statuses);

		return specializedSetting;
	}

	public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		// specializedConfig runs first so that relationshipConfig is the final writer of Enabled,
		// preserving the "relationship wins" precedence for gating.
		specializedConfig.UpdateSettingList(deviceId, device, existingSettings, includesCurrentValues);
		relationshipConfig.UpdateSettingList(deviceId, device, existingSettings, includesCurrentValues);
	}

	public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		// Same order as UpdateSettingList, so the relationship half writes last.
		await specializedConfig.UpdateSettingListAsync(deviceId, device, existingSettings, includesCurrentValues);
		await relationshipConfig.UpdateSettingListAsync(deviceId, device, existingSettings, includesCurrentValues);
	}

	public override async Task<bool?> SetAsync(DeviceLibraries.DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// Merged settings (combining relationship and specialized logic) require async operation
		// to properly evaluate parent-child relationship constraints.
		await EnsureSettingCanBeUpdatedAsync(device);

		// Specialized logic goes first (e.g. language-specific handling)
		bool? result = await specializedConfig.SetAsync(data, device, cancellationToken);
		// A false result counts as handled. Only null falls through to the relationship half.
		if (result.HasValue)
		{
			return result;
		}

		// If specialized didn't handle it, fall back to relationship logic
		return await relationshipConfig.SetAsync(data, device, cancellationToken);
	}

	public override bool? Set(DeviceLibraries.DeviceSettingRequestData data, IAttachedDevice device)
	{
		// Always throws. Callers must use SetAsync, which runs the enabled and update-in-progress
		// check first.
		throw new InvalidOperationException(
			$"Merged setting configs (combining relationship and specialized settings) require async operation. " +
			$"Use SetAsync instead of Set for setting '{SettingName}'. " +
			$"This constraint ensures parent-child relationship rules are properly evaluated.");
	}

	public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
	{
		// Specialized runs first so that relationshipConfig.OnSettingChangedAsync is the final writer:
		// when a specialized path's Enabled is true but a parent gates it off,
		// the relationship gate must be able to downgrade Enabled to false.
		Setting updatedSetting = await specializedConfig.OnSettingChangedAsync(changedSetting, device);
		return await relationshipConfig.OnSettingChangedAsync(updatedSetting, device);
	}

	public override async Task SetPossibleValuesAsync(List<string> possibleVales, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// Both paths must see the possible-values list. The relationship path stores it for parent
		// gating; the specialized path applies it to the device (e.g. language pack install).
		await relationshipConfig.SetPossibleValuesAsync(possibleVales, device, cancellationToken);
		// The relationship half receives the list before the specialized half writes anything to
		// the device.
		await specializedConfig.SetPossibleValuesAsync(possibleVales, device, cancellationToken);
	}

	public IReadOnlyList<string> GetParentSettingNames()
	{
		// Language is the only merged-config case today, and its specialized path doesn't implement
		// IRelationshipConfig. We still concatenate so any future merged-config case with both halves
		// being relationship configs gets correct merged behavior.
		IReadOnlyList<string> fromRelationship = relationshipConfig is IRelationshipConfig rc ? rc.GetParentSettingNames() : Array.Empty<string>();
		IReadOnlyList<string> fromSpecialized = specializedConfig is IRelationshipConfig sc ? sc.GetParentSettingNames() : Array.Empty<string>();
		// Duplicates are removed by ordinal comparison, keeping relationship names first.
		return [.. fromRelationship.Concat(fromSpecialized).Distinct(StringComparer.Ordinal)];
	}

	protected override void Dispose(bool disposing)
	{
		// Nothing is released on the finalizer path.
		if (!disposing)
		{
			return;
		}

		// Handlers are removed before the halves are disposed, so events raised during their
		// disposal are not forwarded.
		relationshipConfig.SettingChanged -= InvokeSettingChanged;
		specializedConfig.SettingChanged -= InvokeSettingChanged;

		relationshipConfig.Dispose();
		specializedConfig.Dispose();
	}

	private async Task EnsureSettingCanBeUpdatedAsync(IAttachedDevice device)
	{
		// This runs the full merged GetAsync, so the language half may publish
		// LanguagesReadRequested before a set. The bus device id is passed as deviceId.
		Setting? currentSetting = await GetAsync(device.PrimaryConnectionBusDeviceId, device);
		EnsureSettingCanBeUpdated(currentSetting);
	}

	private static void EnsureSettingCanBeUpdated(Setting? currentSetting)
	{
		// With no current setting to check, the update is allowed.
		if (currentSetting is null)
		{
			return;
		}

		// A disabled setting or one with an update in progress both throw, and both use the same
		// "disabled" message.
		if (!currentSetting.Meta.Enabled || currentSetting.Meta.Statuses.Contains(Utilities.SettingStatus.UpdateInProgress))
		{
			throw new InvalidOperationException($"Setting '{currentSetting.Name}' is disabled and cannot be updated.");
		}
	}
}
