using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The firmware versions available for a device.
/// </summary>
public record AvailableDeviceFirmware : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public List<Firmware> FirmwareList { get; init; } = [];
    public string NewestFirmwareVersion { get; init; } = "";
}
