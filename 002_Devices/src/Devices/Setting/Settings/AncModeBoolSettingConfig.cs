/*
 * Presents the device's "ANC Mode" enum as an on/off value, treating "Standard" as on and "Off" as
 * off. Both reading and writing go through the base class conversion helpers.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;

namespace LensControlService.Devices.Settings;

internal sealed class AncModeBoolSettingConfig : AncTransparencySettingsConfigBase
{
	private readonly IDeviceOperations deviceOperations;

	public AncModeBoolSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Anc Mode Active")
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode", CancellationToken.None);
		return await TryConvertValueEnumToBoolInSettingAsync(setting, device, ascendingOrder: true, onValue: "Standard", offValue: "Off");
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		bool boolValue;
		// When the base class can't map the request back to an enum value it returns null, nothing
		// is written, and the method reports false.
		var convertedSetting = ConvertSettingBackFromBoolToEnumVersion(data, onValue: "Standard", offValue: "Off");
		if (convertedSetting != null)
		{
			await deviceOperations.SetSettingAsync(convertedSetting, cancellationToken);
			// Only a value that parses as true, such as "True", also triggers the
			// transparency-state update; false or unparsable values just write the enum.
			if (data.SettingValue != null && bool.TryParse(data.SettingValue.ToString(), out boolValue) && boolValue)
			{
				await TrySettingAncTransparencyStateSetting(data, cancellationToken);
			}
			return true;
		}
		return false;
	}
}
