using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A device has been attached.
/// </summary>
public record DeviceAttached : JsonMessage
{
    public Device Device { get; init; } = new();
}
