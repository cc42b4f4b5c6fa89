using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the version of the vendor device library.
/// </summary>
public record GetDeviceLibraryVersion : JsonMessage;
