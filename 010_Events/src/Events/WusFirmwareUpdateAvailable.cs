namespace LensControlService.Events;

/// <summary>
/// Windows Update delivered a firmware file newer than an attached device's firmware.
/// </summary>
public record WusFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = "";
    public string FirmwareVersion { get; init; } = "";
    public string FirmwareFilePath { get; init; } = "";
}
