using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Acoustic event settings for a device.
/// </summary>
public record SetAERSSettings : JsonMessage
{
    public string DevicePath { get; init; } = "";
    public AERSSetting[] Settings { get; init; } = [];
}
