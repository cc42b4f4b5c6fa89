using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

/// <summary>
/// The current value of a device setting, read on request or reported by the device.
/// </summary>
public record DeviceSettingValueRead : IEvent
{
    public string DeviceId { get; init; } = "";
    public Setting Setting { get; init; } = new();
    public bool IsLiveUpdate { get; init; }
}
