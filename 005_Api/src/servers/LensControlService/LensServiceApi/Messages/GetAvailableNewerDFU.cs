using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the newer firmware available for each device.
/// </summary>
public record GetAvailableNewerDFU : JsonMessage;
