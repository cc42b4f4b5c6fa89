using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for what the settings of one device, or of all devices when DeviceId is empty, allow.
/// </summary>
public record GetDeviceSettingsMetadata : JsonMessage
{
    public string DeviceId { get; init; } = "";
}
