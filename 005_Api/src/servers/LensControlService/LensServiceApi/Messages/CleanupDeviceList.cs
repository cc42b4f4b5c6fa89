using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to remove the devices that are no longer attached from the device list.
/// </summary>
public record CleanupDeviceList : JsonMessage;
