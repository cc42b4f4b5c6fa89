using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to read a device setting; the answer comes as a DeviceSetting.
/// </summary>
public record GetDeviceSetting : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
}
