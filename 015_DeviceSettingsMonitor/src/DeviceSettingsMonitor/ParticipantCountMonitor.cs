/*
 * Polls the "Participant Count" setting, every 5 seconds unless the device's "Participant Count
 * Interval" setting supplies another value, and publishes a DeviceFaceTrackingUpdated event
 * instead of the generic setting event.
 */
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.DeviceSettingsMonitor;

public sealed class ParticipantCountMonitor : SettingMonitorBase
{
	public ParticipantCountMonitor()
	{
		SettingName = "Participant Count";
		MonitorFrequencySetting = "Participant Count Interval";
		MonitorFrequencySeconds = 5;
	}

	public override Events.IEvent GetSettingUpdatedEvent(DeviceData device, Setting newSettingValue) => new Events.DeviceFaceTrackingUpdated
	{
		DeviceId = device.LensDeviceId,
		Mac = device.LensDeviceId,
		Count = newSettingValue.ValueInt ?? 0,
		UpdateTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
	};
}
