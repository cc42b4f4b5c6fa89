using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Whether a room-system setting has been written.
/// </summary>
public record MtrSettingUpdated : JsonMessage
{
    public string Name { get; init; } = "";
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = "";
}
