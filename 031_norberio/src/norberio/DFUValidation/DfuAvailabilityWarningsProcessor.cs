/*
 * Collects DFUWarning values for one device into a caller-owned list, one check per method: earbud
 * state, calls, executor support, postpones, device state, cloud setting, battery and firmware
 * version comparisons. Most checks only append; CheckDeviceSupportedByAnyExecutor, CheckStatuses
 * and CheckBattery also return a flag the caller can use to decide whether to keep checking. A
 * cache of known devices is kept so that, after a detach, the remaining devices can be checked
 * again.
 */
using System.Collections.Concurrent;
using LensControlService.Executors;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuValidation;

/// <summary>
/// Finds what stands in the way of a device's firmware update, as <see cref="DFUWarning"/>s: no executor for the
/// device, a low battery, a call, a postpone, a device state in which it cannot be updated.
/// </summary>
public sealed class DfuAvailabilityWarningsProcessor(ILogger<DfuAvailabilityWarningsProcessor> logger, IDfuSupportedDevicesHelper dfuSupportedDevicesHelper,
    IDeviceBlockingState deviceBlockingState, TimeProvider? timeProvider = null) : IDfuAvailabilityWarningsProcessor
{
    /// <summary>
    /// Keyed by DeviceId; adding a device with an id already present replaces its data.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> devices = new();
    /// <summary>
    /// A supplied TimeProvider lets the postpone check run against a fixed clock.
    /// </summary>
    private readonly TimeProvider timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// The devices to check again when another device comes or goes: after a detach, the remaining ones.
    /// </summary>
    public IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName) =>
        eventName == DfuActionType.Detach ? [.. devices.Keys] : [];

    public void AddDeviceToCache(DeviceData currentDeviceData) => devices[currentDeviceData.DeviceId] = currentDeviceData;

    public void RemoveDeviceFromCache(DeviceData deviceId) => devices.TryRemove(deviceId.DeviceId, out _);

    public void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        // Warns only when exactly one earbud is online: Left Online and Right Offline gives false
        // != true, a warning; both online or both offline give no warning.
        if (currentDeviceData.MultiComponentState is { } earbuds && (earbuds.LeftEarbud != DeviceState.Online) != (earbuds.RightEarbud != DeviceState.Online))
        {
            statuses.Add(DFUWarning.SingleEarbudError);
        }
    }

    public void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall)
    {
        // Either a call anywhere or the device's own flag counts; a device missing from the
        // dictionary counts as not in a call.
        if (currentlyInCall || deviceInCallStatus.GetValueOrDefault(currentDeviceData.DeviceId))
        {
            statuses.Add(DFUWarning.CallInProgressError);
        }
    }

    public bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses)
    {
        if (dfuSupportedDevicesHelper.IsDeviceSupportedByExecutors(deviceData))
        {
            return true;
        }

        logger.LogDebug("[{DeviceId}] No DFU executor supports the device", deviceData.DeviceId);
        statuses.Add(DFUWarning.DeviceNotSupportedByAnyExecutor);
        return false;
    }

    public void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs)
    {
        // A device with no postpone data gets no postpone warnings at all.
        if (!deviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId, out var postponeData))
        {
            return;
        }

        // A null end date compares false, so no Postponed warning; the stored date is compared
        // against UTC now.
        if (postponeData.DateWhenPostponeFinishes > timeProvider.GetUtcNow().UtcDateTime)
        {
            statuses.Add(DFUWarning.Postponed);
        }

        // A negative allowance means unlimited postpones; with an allowance of 3, one postpone
        // adds AllowUpdatePostpone, while three add nothing.
        if (postponeData.AllowedNumberOfPostpones < 0)
        {
            statuses.Add(DFUWarning.UpdatePostponeUnlimited);
        }
        else if (postponeData.NumberOfPostpones < postponeData.AllowedNumberOfPostpones)
        {
            statuses.Add(DFUWarning.AllowUpdatePostpone);
        }
    }

    /// <summary>
    /// Adds the warnings of the device's state; true when the device is gone and needs no more checks. A DFU state
    /// counts while a firmware update is in progress: the check that follows its end may still see the state that
    /// the device is being released from.
    /// </summary>
    public bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        switch (currentDeviceData.State)
        {
            // Only these states return true, telling the caller the device is gone.
            case DeviceState.Offline or DeviceState.Detached or DeviceState.Removed or DeviceState.NotAttached:
                statuses.Add(DFUWarning.DeviceOffline);
                return true;
            // Outside an update in progress these DFU states fall through to the default case and
            // add no warning.
            case DeviceState.DfuMode or DeviceState.RestartingDfuMode or DeviceState.PreparingForDFU or DeviceState.Upgrading
                when deviceBlockingState.IsDeviceDfuInProgress:
                statuses.Add(DFUWarning.DFUInProgress);
                return false;
            case DeviceState.Unresponsive or DeviceState.DfuUnresponsive or DeviceState.Restricted:
                statuses.Add(DFUWarning.DeviceIncorrectState);
                return false;
            default:
                return false;
        }
    }

    public void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled)
    {
        if (cloudConnectivityDisabled)
        {
            statuses.Add(DFUWarning.LocalProductCatalogSource);
        }
    }

    /// <summary>
    /// A device missing from the dictionary counts as not sufficient and gets BatteryLowError; the
    /// result tells whether the battery suffices.
    /// </summary>
    public bool CheckBattery(ConcurrentDictionary<string, bool> deviceIdDfuBatterySufficiencyPairs, string deviceId, List<DFUWarning> statuses)
    {
        if (deviceIdDfuBatterySufficiencyPairs.GetValueOrDefault(deviceId))
        {
            return true;
        }

        statuses.Add(DFUWarning.BatteryLowError);
        return false;
    }

    /// <summary>
    /// Adds the warning whenever called; the caller decides that the versions are equal.
    /// </summary>
    public void HandleFirmwareVersionEqual(DeviceData deviceData, string? targetVersion, List<DFUWarning> statuses) =>
        statuses.Add(DFUWarning.IsDeviceFirmwareSameAsNewestAvailable);

    public void HandleTargetedFirmwareLower(DeviceData deviceData, string? targetVersion, List<DFUWarning> statuses)
    {
        logger.LogDebug("[{DeviceId}] Target firmware {TargetVersion} is lower than the device's {FirmwareVersion}", deviceData.DeviceId, targetVersion, deviceData.FirmwareVersion);
        statuses.Add(DFUWarning.AvailableFirmwareVersionLower);
    }

    /// <summary>
    /// Adds the warning whenever called; the caller decides that no firmware is available.
    /// </summary>
    public void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses) => statuses.Add(DFUWarning.FirmwareNotAvailable);
}
