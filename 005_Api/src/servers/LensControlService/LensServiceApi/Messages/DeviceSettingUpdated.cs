using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Whether a device setting has been written.
/// </summary>
public record DeviceSettingUpdated : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = "";
}
