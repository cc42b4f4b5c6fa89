using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

/// <summary>
/// A room-system setting has been read.
/// </summary>
public record MtrSettingValueRead : IEvent
{
    public Setting Setting { get; init; } = new();
}
