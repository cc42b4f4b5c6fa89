using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the room system's settings.
/// </summary>
public record GetMtrSettings : JsonMessage;
