using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to make a device primary for call control.
/// </summary>
public record SelectPrimaryDevice : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
