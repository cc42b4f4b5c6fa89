using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The state of a setting that changes gradually, such as a camera's pan.
/// </summary>
public record DeviceSettingSlewUpdated : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
    public long Value { get; init; }
    public bool Active { get; init; }
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = "";
}
