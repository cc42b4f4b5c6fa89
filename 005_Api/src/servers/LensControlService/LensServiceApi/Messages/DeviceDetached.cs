using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A device has been detached.
/// </summary>
public record DeviceDetached : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
