using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the host's system information.
/// </summary>
public record GetSystemInformation : JsonMessage;
