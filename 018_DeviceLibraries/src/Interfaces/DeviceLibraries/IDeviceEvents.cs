using LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// What the device library reports of devices that are already attached.
/// </summary>
public interface IDeviceEvents
{
    event Action<DeviceNotificationData>? Updated;
    event Action<SettingChangeEventData>? SettingChanged;
    event Action<DeviceSystemEventNotification>? SystemEvent;
    event Action<BusFirmwareUpdateNotification>? DeviceManagedDFUStatusChanged;
}
