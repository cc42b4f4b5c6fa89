namespace LensControlService.DeviceLibraries;

/// <summary>
/// The devices that the device library finds. A handler of <see cref="Attached"/> or <see cref="Detached"/> returns
/// true when it took the notification for itself.
/// </summary>
public interface IDeviceEnumeration : IDisposable
{
    event Action<IEnumerable<DeviceNotificationData>>? Enumerated;
    event Func<DeviceNotificationData, bool>? Attached;
    event Func<DeviceNotificationData, bool>? Detached;
}
