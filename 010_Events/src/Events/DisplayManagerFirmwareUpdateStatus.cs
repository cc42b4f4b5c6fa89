using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Progress of a monitor's firmware update.
/// </summary>
public record DisplayManagerFirmwareUpdateStatus : IEvent
{
    public Guid Id { get; init; }
    public string DeviceId { get; init; } = "";
    public DeviceDFUState State { get; init; }
    public bool Success { get; init; }
    public string FirmwareVersion { get; init; } = "";
}
