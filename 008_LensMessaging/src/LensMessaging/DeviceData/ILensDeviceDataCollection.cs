/*
 * Declares the internal contract for a collection of device state data and one enum. It exposes a
 * readiness signal, the list of device entries, a pending update object, and operations that add,
 * update, reparent and reset entries, including peripherals, host PC, application and user info.
 * It also covers operations that record firmware update information and connection state.
 */
using System.Collections.Generic;
using System.Threading;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging.DeviceData;

/// <summary>
///     Device data collection interface
/// </summary>
internal interface ILensDeviceDataCollection
{
    /// <summary>
    /// A ManualResetEventSlim, so consumers can block on Wait until an implementation calls Set.
    /// </summary>
    ManualResetEventSlim Ready { get; }
    List<DeviceInfoStateEntityData> DeviceInfoStateData { get; }
    DeviceInfoUpdateData NextDeviceInfoUpdate { get; }
    DeviceInfoStateEntityData? GetDevice(string deviceId);
    IEnumerable<DeviceInfoStateEntityData> GetApplicationAndConnectedDevices();
    void Reset();
    void SetAsRoomSystem();
    void AddProxyAgent(string name, string id, string version);
    void AddApplication(DeviceInfoStateEntityData applicationData);
    void AddHostPc(DeviceInfoStateEntityData hostPcData);
    void UpdateDevice(DeviceInfoStateEntityData device, string updateType);
    void UpdatePeripheral(DeviceAttachedPeripheral device, string parentDeviceId, bool isRemoved);
    void AddParent(string childDeviceId, string? parentDeviceId);
    void RemoveParent(string childDeviceId);
    bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion);
    void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated);
    void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingsList, string lensDeviceId);
    void AddUserInfo(string? subject, string? mail, string? userName, string? fullName);
    void ChangeConnectionState(bool connected);
}

/// <summary>
/// Three node kinds. No member of the interface above takes or returns this enum.
/// </summary>
enum DeviceNodeType
{
    Device,
    Peripheral,
    PeripheralAttached
};
