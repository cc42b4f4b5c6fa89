using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// What each setting of a device allows.
/// </summary>
public record DeviceSettingsMetadata : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public List<SettingMetadata> Settings { get; init; } = [];
}
