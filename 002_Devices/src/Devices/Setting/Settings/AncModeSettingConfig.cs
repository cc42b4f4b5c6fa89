/*
 * Handles the device's ANC mode setting, offering it either as an on/off value ("Standard" on,
 * "Off" off) or through the base class's advanced-mode form. Reading, building the settings list
 * and reacting to a device change each try the bool conversion first. They fall back to the
 * advanced-mode helper only when that conversion yields null.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;

namespace LensControlService.Devices.Settings;

internal sealed class AncModeSettingConfig : AncTransparencySettingsConfigBase
{
	private readonly IDeviceOperations deviceOperations;

	public AncModeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Anc Mode Active")
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		var existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
		var modifiedSetting = await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, ascendingOrder: true, onValue: "Standard", offValue: "Off");
		// The advanced-mode helper gets ascendingOrder true only when the bool conversion returned
		// null. Either way, the method returns the setting exactly as read from the device.
		await TrySwitchingToAdvancedModeAsync(existingSetting, device, modifiedSetting is null);
		return existingSetting;
	}

	public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		var existingSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
		if (existingSetting != null)
		{
			var convertSetting = await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, true, onValue: "Standard", offValue: "Off");
			if (convertSetting != null)
			{
				// The derived setting is appended next to the original, which stays in the list.
				existingSettings.Add(convertSetting);
			}
			else
			{
				var advancedModeSetting = await TrySwitchingToAdvancedModeAsync(existingSetting, device, true);
				if (advancedModeSetting != null)
				{
					existingSettings.Add(advancedModeSetting);
				}
			}
		}
	}

	public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
	{
		var modifiedSetting = await TryConvertValueEnumToBoolInSettingAsync(changedSetting, device, ascendingOrder: true, onValue: "Standard", offValue: "Off");
		// A successful bool conversion is raised on its own and ends the handling.
		if (modifiedSetting != null)
		{
			InvokeSettingChanged(modifiedSetting);
			return changedSetting;
		}

		// Otherwise the current ANC Transparency State value drives the advanced-mode form of both
		// this setting and the device's Transparency Mode.
		var ancTransparencyStateSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State", CancellationToken.None);
		
		var changedAdvancedModeSetting = TrySwitchingToAdvancedMode(changedSetting, ancTransparencyStateSetting?.ValueEnum, null, ascendingOrder: true);
		var transparencyModeSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode", CancellationToken.None);
		var modifiedTransparencyModeSetting = TrySwitchingToAdvancedMode(transparencyModeSetting, ancTransparencyStateSetting?.ValueEnum, "Transparency Mode Active", ascendingOrder: true);

		// Both are raised only when both conversions succeed, transparency first, so listeners
		// never see just one of the pair.
		if (changedAdvancedModeSetting != null && modifiedTransparencyModeSetting != null)
		{
			InvokeSettingChanged(modifiedTransparencyModeSetting);
			InvokeSettingChanged(changedAdvancedModeSetting);
		}
		return changedSetting;
	}
}
