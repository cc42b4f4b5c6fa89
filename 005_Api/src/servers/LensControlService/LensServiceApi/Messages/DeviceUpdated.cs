using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A device's properties have changed.
/// </summary>
public record DeviceUpdated : JsonMessage
{
    public Device Device { get; init; } = new();
}
