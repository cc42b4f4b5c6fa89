using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Postpones the firmware update offered for a device.
/// </summary>
public record PostponeDfu : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
