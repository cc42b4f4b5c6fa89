/*
 * Keeps one readiness flag per device in a concurrent map and publishes
 * DfuBatterySufficiencyChanged only when a device first appears or its flag flips. Attach, update
 * and enumeration events add unknown devices as ready, and detach drops them. Battery Info
 * readings go through TemporaryBatteryHelper, which decides whether the stored flag must change.
 * All handlers are registered as blocking.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Settings;
using Microsoft.Extensions.Logging;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.DfuValidation;

/// <summary>
/// Tells whether each device's battery suffices for a firmware update (<see cref="DfuBatterySufficiencyChanged"/>).
/// A device is taken as ready when it comes, as wired devices report no battery; a "Battery Info" reading then
/// makes it unready below 50 % and ready again from 50 % (<see cref="TemporaryBatteryHelper"/>).
/// </summary>
public sealed class DfuBatteryReadinessBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Holds the last published sufficiency for each device. A missing key means the device has not
    /// been seen yet, or has been detached.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> readiness = new();

    public DfuBatteryReadinessBackgroundService(ILogger<DfuBatteryReadinessBackgroundService> logger, IBus eventBus)
        : base(logger, nameof(DfuBatteryReadinessBackgroundService), eventBus)
    {
        subscription
            .RegisterBlocking<DeviceAttached>(attached => Track(attached.Properties.DeviceId))
            .RegisterBlocking<DeviceUpdated>(updated => Track(updated.Properties.DeviceId))
            .RegisterBlocking<DevicesEnumerated>(enumerated => enumerated.DevicesProperties.ToList().ForEach(device => Track(device.DeviceId)))
            .RegisterBlocking<DeviceDetached>(detached => readiness.TryRemove(detached.Properties.DeviceId, out _))
            .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingValueRead);
    }

    private void Track(string deviceId)
    {
        // TryAdd leaves existing entries alone. A later DeviceUpdated therefore neither
        // republishes nor resets a device already marked unready.
        if (readiness.TryAdd(deviceId, true))
        {
            Publish(deviceId, true);
        }
    }

    private void HandleDeviceSettingValueRead(DeviceSettingValueRead read)
    {
        // Any other setting, or a Battery Info without a BatteryLevel member, yields null and is
        // dropped by the parse below.
        var level = read.Setting.Name == SettingsConstants.BatteryInfoSettingName
            ? read.Setting.ValueCompound?.FirstOrDefault(value => value.Name == SettingsConstants.BatteryLevelSettingName)?.Value
            : null;
        if (!long.TryParse($"{level}", out long batteryLevel))
        {
            return;
        }

        // A reading for a device not yet tracked is judged against "ready". A flip then adds the
        // entry, and a later attach will not publish "true" over it.
        bool ready = readiness.GetValueOrDefault(read.DeviceId, true);
        if (TemporaryBatteryHelper.HasBatteryReadinessChanged(batteryLevel, ready, read.DeviceId))
        {
            // The map is updated before publishing, so a reading handled after this one compares
            // against the new state.
            readiness[read.DeviceId] = !ready;
            Publish(read.DeviceId, !ready);
        }
    }

    private void Publish(string deviceId, bool sufficient)
    {
        logger.LogDebug("[{DeviceId}] Battery sufficient for DFU: {Sufficient}", deviceId, sufficient);
        subscription.Publish(new DfuBatterySufficiencyChanged { DeviceId = deviceId, Sufficient = sufficient });
    }
}
