using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The device that is now primary for call control.
/// </summary>
public record NewPrimaryDeviceSet : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
