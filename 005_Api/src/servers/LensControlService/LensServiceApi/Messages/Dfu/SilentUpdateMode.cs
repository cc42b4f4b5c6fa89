using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages.Dfu;

/// <summary>
/// Whether the application and the devices update without asking.
/// </summary>
public record SilentUpdateMode : JsonMessage
{
    public bool SilentAppUpdate { get; init; }
    public bool SilentDevicesUpdate { get; init; }
}
