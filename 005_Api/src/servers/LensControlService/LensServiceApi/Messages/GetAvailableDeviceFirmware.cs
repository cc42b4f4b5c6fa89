using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the firmware versions available for a device (answered with <see cref="AvailableDeviceFirmware"/>).
/// </summary>
public record GetAvailableDeviceFirmware : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
