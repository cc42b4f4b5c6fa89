using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to read all settings of a device; the answer comes as DeviceSettings.
/// </summary>
public record GetDeviceSettings : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
