using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the device list.
/// </summary>
public record GetDeviceList : JsonMessage;
