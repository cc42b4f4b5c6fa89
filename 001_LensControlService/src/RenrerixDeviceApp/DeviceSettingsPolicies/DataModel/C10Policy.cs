namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A device settings policy: the devices (Lens device ids) it applies to, the settings it sets, and those it locks
/// (a locked setting has a value in <see cref="LockedCapabilities"/>).
/// </summary>
public record C10Policy
{
    public List<string> DeviceIds { get; init; } = [];

    public Data? Input { get; init; }

    public Data? LockedCapabilities { get; init; }

    public List<string> GetDeviceIds() => this.DeviceIds;
}
