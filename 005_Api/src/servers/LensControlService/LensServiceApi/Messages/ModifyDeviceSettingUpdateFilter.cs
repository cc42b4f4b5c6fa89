using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The settings whose changes the client wants pushed; all when it never sends one.
/// </summary>
public record ModifyDeviceSettingUpdateFilter : JsonMessage
{
    public List<string> SettingNames { get; set; } = [];
}
