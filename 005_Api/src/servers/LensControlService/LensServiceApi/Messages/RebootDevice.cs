using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to reboot a device.
/// </summary>
public record RebootDevice : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
