/*
 * Base for polled-setting monitors: holds the setting name and the poll interval sources, decides
 * whether a read is published, and builds the published event; subclasses may override both
 * methods.
 */
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

using Events = LensControlService.Events;

namespace LensControlService.DeviceSettingsMonitor;

public abstract class SettingMonitorBase
{
	public required string SettingName { get; init; }
	public long? MonitorFrequencySeconds { get; set; }
	public string? MonitorFrequencySetting { get; init; }

	/// <summary>
	/// Whether an equal value counts as unchanged depends on how Setting defines equality.
	/// </summary>
	public virtual bool ShouldSendUpdate(Setting? newSettingValue, Setting? oldSettingValue) => newSettingValue is not null && newSettingValue != oldSettingValue;

	public virtual Events.IEvent GetSettingUpdatedEvent(DeviceData device, Setting newSettingValue) => new Events.DeviceSettingValueRead
	{
		DeviceId = device.DeviceId,
		Setting = newSettingValue,
		IsLiveUpdate = true
	};
}
