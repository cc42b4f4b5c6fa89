using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to give a device a new name.
/// </summary>
public record UpdateDeviceName : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
}
