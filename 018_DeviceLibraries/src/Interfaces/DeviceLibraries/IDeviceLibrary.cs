namespace LensControlService.DeviceLibraries;

/// <summary>
/// The device library as a whole: its start, its notification loop and the requests that concern no single device.
/// </summary>
public interface IDeviceLibrary
{
    event Action<BusCallControlCommands, string>? CallControlEventReceived;
    void Initialize();
    Task<IReadOnlyList<DeviceLibraryVersion>> GetAllLibrariesAsync(CancellationToken cancellationToken);
    Task ProcessNotificationsAsync(CancellationToken cancellationToken);
    void ReEnumerateDevices();
    Task SendAERSEventSettingAsync(BusAERSEventSetting setting, CancellationToken cancellationToken);
    Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken);
}
