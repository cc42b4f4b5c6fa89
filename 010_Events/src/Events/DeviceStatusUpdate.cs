using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// The statuses that currently apply to all settings of a device (call, firmware update).
/// </summary>
public record DeviceStatusUpdate : IEvent
{
    public string DeviceId { get; init; } = "";
    public HashSet<SettingStatus> Statuses { get; init; } = new();
}
