using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Application settings by name, with their values and whether the user may change them.
/// </summary>
public record UpdateAppSettings : JsonMessage
{
    public Dictionary<string, AppSetting> Settings { get; init; } = [];
}
