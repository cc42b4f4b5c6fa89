using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks the call-control client to make the device at a path its primary device.
/// </summary>
public record SetPrimaryDevice : JsonMessage
{
    public string DevicePath { get; init; } = "";
}
