using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

/// <summary>
/// A setting of a device is to be changed, by a client or by a policy.
/// </summary>
public record DeviceSettingUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
    public object? SettingValue { get; init; }
    public List<BusListSettingsValueCompound>? SettingValueCompound { get; init; } = new();
    public bool AutoMode { get; init; }
    public bool? LockSetting { get; init; }
    public UpdateRequestSource Source { get; init; } = UpdateRequestSource.User;
    public string RequestId { get; init; } = "";
}
