using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Base of the configs for a headset's "ANC Mode" and "Transparency Mode" settings. One of the two modes is active at a
/// time, as the device's "ANC Transparency State" setting tells (a device without it has both active). A mode with
/// just an on and an off value is shown as a virtual "&lt;mode&gt; Bool" setting, a mode with more values as a virtual
/// "&lt;mode&gt; Advanced" setting; either shows the mode as off while the other mode is the active one.
/// </summary>
internal abstract class AncTransparencySettingsConfigBase(string settingName, IDeviceOperations deviceOperations, string? activeStateValue)
	: SettingConfigBase(settingName)
{
	private const string BoolSuffix = " " + SettingsConstants.AncOrTransparencyModeBoolSuffix;

	protected async Task<Setting?> TryConvertValueEnumToBoolInSettingAsync(Setting setting, IAttachedDevice device, bool ascendingOrder, string onValue, string offValue) =>
		TryConvertValueEnumToBoolInSetting(setting, await ReadStateAsync(device), activeStateValue, ascendingOrder, onValue, offValue);

	/// <summary>
	/// The bool version of an on/off mode setting: true while the mode is <paramref name="onValue"/> and active.
	/// Null when the setting's possible values are not exactly <paramref name="onValue"/> and <paramref name="offValue"/>.
	/// </summary>
	/// <param name="activeValue">The state value that makes this mode the active one (this config's own when null).</param>
	/// <param name="ascendingOrder">Lists the possible values False, True; otherwise True, False.</param>
	protected Setting? TryConvertValueEnumToBoolInSetting(Setting setting, string? stateValue, string? activeValue, bool ascendingOrder, string onValue, string offValue)
	{
		var values = setting.Meta.PossibleValues;
		if (values.Count != 2 || !values.Contains(onValue) || !values.Contains(offValue))
		{
			return null;
		}

		bool? isOn = setting.ValueEnum is null ? null : setting.ValueEnum == onValue && IsActive(stateValue, activeValue);
		var isDefaultOn = setting.Meta.DefaultEnumValue == onValue;
		return setting with
		{
			Name = setting.Name + BoolSuffix,
			Value = isOn,
			ValueBool = isOn,
			ValueEnum = null,
			Meta = setting.Meta with
			{
				Type = "bool",
				PossibleValues = ascendingOrder ? [bool.FalseString, bool.TrueString] : [bool.TrueString, bool.FalseString],
				DefaultValue = isDefaultOn,
				DefaultBoolValue = isDefaultOn,
				DefaultEnumValue = null
			}
		};
	}

	protected async Task<Setting?> TrySwitchingToAdvancedModeAsync(Setting setting, IAttachedDevice device, bool ascendingOrder) =>
		TrySwitchingToAdvancedMode(setting, await ReadStateAsync(device), null, ascendingOrder);

	/// <summary>
	/// The advanced version of a mode setting with more than two values: its value while the mode is active, otherwise "Off".
	/// Null for a setting with two values or fewer.
	/// </summary>
	/// <param name="activeValue">The state value that makes this mode the active one (this config's own when null).</param>
	/// <param name="ascendingOrder">Lists the possible values in the device's order; otherwise reversed.</param>
	protected Setting? TrySwitchingToAdvancedMode(Setting setting, string? stateValue, string? activeValue, bool ascendingOrder)
	{
		if (setting.Meta.PossibleValues.Count <= 2)
		{
			return null;
		}

		var value = setting.ValueEnum is null || IsActive(stateValue, activeValue) ? setting.ValueEnum : SettingsConstants.OffSettingValue;
		return setting with
		{
			Name = $"{setting.Name} {SettingsConstants.AncOrTransparencyModeAdvancedSuffix}",
			Value = value,
			ValueEnum = value,
			Meta = setting.Meta with { PossibleValues = ascendingOrder ? [.. setting.Meta.PossibleValues] : [.. Enumerable.Reverse(setting.Meta.PossibleValues)] }
		};
	}

	/// <summary>
	/// The request for the device's mode setting from a request for its bool version: true sets <paramref name="onValue"/>,
	/// false <paramref name="offValue"/>. Null when the requested value is not a bool.
	/// </summary>
	protected static DeviceSettingRequestData? ConvertSettingBackFromBoolToEnumVersion(DeviceSettingRequestData data, string onValue, string offValue)
	{
		if (!bool.TryParse(data.SettingValue?.ToString(), out var isOn))
		{
			return null;
		}

		var settingName = data.SettingName.EndsWith(BoolSuffix, StringComparison.Ordinal) ? data.SettingName[..^BoolSuffix.Length] : data.SettingName;
		return data with { SettingName = settingName, SettingValue = isOn ? onValue : offValue };
	}

	/// <summary>
	/// Makes this config's mode the active one, on a device that has the "ANC Transparency State" setting.
	/// </summary>
	protected async Task TrySettingAncTransparencyStateSetting(DeviceSettingRequestData data, CancellationToken cancellationToken)
	{
		if (activeStateValue is null)
		{
			return;
		}

		try
		{
			await deviceOperations.SetSettingAsync(data with { SettingName = SettingsConstants.AncTransparencyStateSettingName, SettingValue = activeStateValue }, cancellationToken);
		}
		catch (SettingNotSupportedException)
		{
		}
	}

	private bool IsActive(string? stateValue, string? activeValue) =>
		stateValue is null || stateValue == (activeValue ?? activeStateValue);

	private async Task<string?> ReadStateAsync(IAttachedDevice device)
	{
		try
		{
			return (await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingsConstants.AncTransparencyStateSettingName)).ValueEnum;
		}
		catch (SettingNotSupportedException)
		{
			return null;
		}
	}
}
