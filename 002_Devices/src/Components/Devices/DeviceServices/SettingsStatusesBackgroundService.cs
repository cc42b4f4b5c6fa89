/*
 * Keeps a per-device set of setting statuses and publishes a DeviceStatusUpdate snapshot whenever
 * a device's set changes. Attach and detach events create and drop a device's entry. DFU status
 * responses and in-call changes then add or remove statuses, but only on entries that already
 * exist. All changes run through the handlers registered in the constructor, and every publish
 * goes through PublishDeviceStatusUpdate, which sends a copy of the current set.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices;

public sealed class SettingsStatusesBackgroundService : EventHandlingBackgroundService
{
	public SettingsStatusesBackgroundService(ILogger<SettingsStatusesBackgroundService> logger, IBus eventBus)
		: base(logger, nameof(SettingsStatusesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
	{
		subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
		subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
		subscription.RegisterBlocking<DeviceDFUStatusResponse>(HandleDeviceDFUStatusResponse);
		subscription.RegisterBlocking<InCallUpdated>(HandleInCallUpdated);
	}

	private void HandleDeviceAttached(DeviceAttached deviceAttached)
	{
		// TryAdd leaves an existing set untouched if the same device id attaches twice. A device
		// that attaches during a call starts with an empty set, since in-call statuses are only
		// applied on the next InCallUpdated.
		_ = deviceIdToStatuses.TryAdd(deviceAttached.Properties.DeviceId, new HashSet<SettingStatus>());
	}

	private void HandleDeviceDetached(DeviceDetached deviceDetached)
	{
		// After removal, later DFU responses and status publishes for this id are ignored.
		_ = deviceIdToStatuses.TryRemove(deviceDetached.Properties.DeviceId, out var _);
	}

	private void HandleDeviceDFUStatusResponse(DeviceDFUStatusResponse deviceDFUStatusResponse)
	{
		// Pairs each mapped status with whether its warning is present in the response. Warnings
		// outside the map are ignored, and statuses outside it, such as the in-call value, are
		// never touched here.
		var dfuStatusToSettingStatusMap = dfuWarningToDeviceStatus.Select(x => (x.Value, deviceDFUStatusResponse.Statuses.Contains(x.Key)));
		var deviceId = deviceDFUStatusResponse.DeviceId;

		if (!deviceIdToStatuses.TryGetValue(deviceId, out var deviceStatuses))
		{
			return;
		}

		var deviceStatusesChanged = false;

		// Example: with the set {ProductDegraded} and a response carrying only AudioReduced,
		// AudioReduced is added and ProductDegraded removed, and a single update is published
		// covering both changes.
		foreach (var (status, isActive) in dfuStatusToSettingStatusMap)
		{
			if (isActive)
			{
				if (deviceStatuses.Add(status))
				{
					deviceStatusesChanged = true;
				}
			}
			else
			{
				if (deviceStatuses.Remove(status))
				{
					deviceStatusesChanged = true;
				}
			}
		}

		if (deviceStatusesChanged)
		{
			PublishDeviceStatusUpdate(deviceId);
		}
	}

	private void HandleInCallUpdated(InCallUpdated inCallUpdated)
	{
		if (inCallUpdated.IsInCall)
		{
			// The two flags are combined into one value, so each device's set gains a single
			// entry; only devices whose set actually changed get an update.
			AddStatusToAllDevices(SettingStatus.UserIsInCall | SettingStatus.Reduced);
		}
		else
		{
			RemoveStatusFromAllDevices(SettingStatus.UserIsInCall | SettingStatus.Reduced);
		}
	}

	private void AddStatusToDevice(string deviceId, SettingStatus deviceStatus)
	{
		if (deviceIdToStatuses[deviceId].Add(deviceStatus))
		{
			PublishDeviceStatusUpdate(deviceId);
		}
	}

	private void RemoveStatusFromDevice(string deviceId, SettingStatus deviceStatus)
	{
		if (deviceIdToStatuses[deviceId].Remove(deviceStatus))
		{
			PublishDeviceStatusUpdate(deviceId);
		}
	}

	private void AddStatusToAllDevices(SettingStatus deviceStatus)
	{
		foreach (var device in deviceIdToStatuses)
		{
			AddStatusToDevice(device.Key, deviceStatus);
		}
	}

	private void RemoveStatusFromAllDevices(SettingStatus deviceStatus)
	{
		foreach (var device in deviceIdToStatuses)
		{
			RemoveStatusFromDevice(device.Key, deviceStatus);
		}
	}

	/// <summary>
	/// Publishes a copy of the set so later handler changes can't alter an event already sent; an
	/// id with no entry publishes nothing.
	/// </summary>
	private void PublishDeviceStatusUpdate(string deviceId)
	{
		if (deviceIdToStatuses.TryGetValue(deviceId, out var deviceStatuses))
		{
			subscription.Publish(new DeviceStatusUpdate()
			{
				DeviceId = deviceId,
				Statuses = new HashSet<SettingStatus>(deviceStatuses)
			});
		}
	}

	private readonly ConcurrentDictionary<string, HashSet<SettingStatus>> deviceIdToStatuses = new ConcurrentDictionary<string, HashSet<SettingStatus>>();
	private readonly Dictionary<DFUWarning, SettingStatus> dfuWarningToDeviceStatus = new Dictionary<DFUWarning, SettingStatus>
	{
		{ DFUWarning.ActivatedDiagnostic, SettingStatus.ActivatedDiagnostic },
		{ DFUWarning.AudioReduced, SettingStatus.AudioReduced },
		{ DFUWarning.ProductDegraded, SettingStatus.ProductDegraded },
		{ DFUWarning.ShortUpdateReboot, SettingStatus.ShortUpdateReboot },
	};
}
