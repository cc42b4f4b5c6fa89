using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The devices the service knows, attached or seen before.
/// </summary>
public record DeviceList : JsonMessage
{
    public List<Device> Devices { get; init; } = [];
}
