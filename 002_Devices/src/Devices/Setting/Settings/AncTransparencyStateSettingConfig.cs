/*
 * Reacts to a change of the ANC transparency state by re-reading the device's ANC Mode and
 * Transparency Mode settings and raising derived versions of both. The number of possible values
 * each setting has decides which form is used. The mode that the new state names as active causes
 * the other mode to be raised as "Off".
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;

namespace LensControlService.Devices.Settings;

internal sealed class AncTransparencyStateSettingConfig : AncTransparencySettingsConfigBase
{
	private readonly IDeviceOperations deviceOperations;

	public AncTransparencyStateSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, null)
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
	{
		var ancModeSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode", CancellationToken.None);
		var transparencyModeSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode", CancellationToken.None);

		// The advanced form is used only when neither setting has exactly two possible values. For
		// example, ANC with three values and Transparency with two takes the bool branch.
		if (ancModeSetting.Meta.PossibleValues.Count != 2 && transparencyModeSetting.Meta.PossibleValues.Count != 2)
		{
			var modifiedAncModeSetting = TrySwitchingToAdvancedMode(ancModeSetting, changedSetting.ValueEnum, "Anc Mode Active", ascendingOrder: true);
			var modifiedTransparencyModeSetting = TrySwitchingToAdvancedMode(transparencyModeSetting, changedSetting.ValueEnum, "Transparency Mode Active", ascendingOrder: true);
			if (modifiedAncModeSetting != null && modifiedTransparencyModeSetting != null)
			{
				InvokeSettingChanged(modifiedAncModeSetting);
				InvokeSettingChanged(modifiedTransparencyModeSetting);
			}
		}
		else
		{
			var modifiedConvertedAncModeSetting = TryConvertValueEnumToBoolInSetting(ancModeSetting, changedSetting.ValueEnum, "Anc Mode Active", true, onValue: "Standard", offValue: "Off");
			// Transparency Mode counts "Environment" as on and, unlike ANC Mode, is converted with
			// ascending order false.
			var modifiedConvertedTranparencyModeSetting = TryConvertValueEnumToBoolInSetting(transparencyModeSetting, changedSetting.ValueEnum, "Transparency Mode Active", false, onValue: "Environment", offValue: "Off");
			if (modifiedConvertedAncModeSetting != null && modifiedConvertedTranparencyModeSetting != null)
			{
				InvokeSettingChanged(modifiedConvertedAncModeSetting);
				InvokeSettingChanged(modifiedConvertedTranparencyModeSetting);
			}
		}
		// Raised after the derived settings, so the "Off" copy of the inactive mode is the last
		// change listeners see.
		if (changedSetting.ValueEnum == "Anc Mode Active")
		{
			var offTransparencyModeSetting = transparencyModeSetting with { ValueEnum = "Off" };
			InvokeSettingChanged(offTransparencyModeSetting);
		}
		else if (changedSetting.ValueEnum == "Transparency Mode Active")
		{
			var offAncModeSetting = ancModeSetting with { ValueEnum = "Off" };
			InvokeSettingChanged(offAncModeSetting);
		}
		return changedSetting;
	}
}
