using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to reset a device to its factory settings.
/// </summary>
public record ResetDevice : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
