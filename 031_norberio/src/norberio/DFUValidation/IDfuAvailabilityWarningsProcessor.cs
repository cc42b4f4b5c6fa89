/*
 * Declares the DFU availability checks, which each take a caller-owned List<DFUWarning> named
 * statuses to collect warnings for one device. The state each check reads comes in as arguments:
 * the in-call map and flag, the postpone map, the battery sufficiency map and the cloud-disabled
 * flag. An implementation keeps a device cache filled through AddDeviceToCache and
 * RemoveDeviceFromCache. GetDevicesForForceCheckDfu picks device ids for a DfuActionType.
 */
using LensControlService.Utilities;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

public interface IDfuAvailabilityWarningsProcessor
{
    public IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName);
    public void AddDeviceToCache(DeviceData currentDeviceData);
    public void RemoveDeviceFromCache(DeviceData deviceId);
    public void CheckDfuRequirements(DeviceData currentDeviceData,
        List<DFUWarning> statuses);
    public void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses,
        ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall);
    public bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses);
    public void ValidatePostponeStatus(DeviceData deviceData,
        List<DFUWarning> statuses,
        ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs);

    /// <summary>
    /// Returns a bool, unlike most of the checks, so callers can branch on the result as well as
    /// reading statuses.
    /// </summary>
    public bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses);
    public void CheckCloudDisabled(DeviceData deviceData,
        List<DFUWarning> statuses,
        bool cloudConnectivityDisabled);
    /// <summary>
    /// The battery map is keyed by the deviceId string, not by DeviceData, so the caller supplies
    /// the id on its own.
    /// </summary>
    public bool CheckBattery(ConcurrentDictionary<string, bool> deviceIdDfuBatterySufficiencyPairs,
        string deviceId, List<DFUWarning> statuses);
    public void HandleFirmwareVersionEqual(DeviceData deviceData,
        string? targetVersion,
        List<DFUWarning> statuses);
    public void HandleTargetedFirmwareLower(DeviceData deviceData,
        string? targetVersion,
        List<DFUWarning> statuses);

    public void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses);
}
