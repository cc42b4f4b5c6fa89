using LensControlService.JsonMessageClient;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// One setting of a device: the answer to a read, or a change the device reports.
/// </summary>
public record DeviceSetting : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public Setting? Setting { get; init; }
}
