namespace LensControlService.Events;

/// <summary>
/// A monitor has a firmware update.
/// </summary>
public record DisplayManagerFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = "";
    public string FirmwareVersion { get; init; } = "";
}
