using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks the user to unplug and plug in a device again, for its firmware update to go on.
/// </summary>
public record ReplugDevice : JsonMessage
{
    public Guid RequestId { get; init; }
    public string DeviceId { get; init; } = "";
}
