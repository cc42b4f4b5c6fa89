using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The version of the vendor device library.
/// </summary>
public record DeviceLibraryVersion : JsonMessage
{
    public string Version { get; init; } = "";
}
