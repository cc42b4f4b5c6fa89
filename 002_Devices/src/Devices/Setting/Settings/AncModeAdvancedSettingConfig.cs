/*
 * Exposes the device's "ANC Mode" setting under this config's own name, reading and writing the
 * device setting named "ANC Mode" and leaving further handling to the
 * AncTransparencySettingsConfigBase helpers.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;

namespace LensControlService.Devices.Settings;

internal sealed class AncModeAdvancedSettingConfig : AncTransparencySettingsConfigBase
{
	private readonly IDeviceOperations deviceOperations;

	public AncModeAdvancedSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Anc Mode Active")
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode", CancellationToken.None);
		return await TrySwitchingToAdvancedModeAsync(setting, device, ascendingOrder: true);
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// The with-copy keeps every other request field and only swaps the name, so the device
		// receives "ANC Mode". The method returns true once both awaits complete.
		var request = data with { SettingName = "ANC Mode" };
		await deviceOperations.SetSettingAsync(request, cancellationToken);
		await TrySettingAncTransparencyStateSetting(data, cancellationToken);
		return true;
	}
}
