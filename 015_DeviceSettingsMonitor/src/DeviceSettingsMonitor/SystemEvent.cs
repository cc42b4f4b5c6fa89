/*
 * Holds the setting name and compound value that SetupNotifications writes to a device to
 * subscribe it to system event notifications.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceSettingsMonitor;
internal sealed class SystemEvent
{
	internal const string SettingName = "System Event";
	internal static readonly IEnumerable<BusListSettingsValueCompound> Compoundsettings = new[]
	{
		new BusListSettingsValueCompound
		{
			Name = "Monitor",
			Value = "start",
			Type = "enum"
		},
		new BusListSettingsValueCompound
		{
			Name = "Notification Id",
			Value = 600,
			Type = "int"
		}
	};
}
