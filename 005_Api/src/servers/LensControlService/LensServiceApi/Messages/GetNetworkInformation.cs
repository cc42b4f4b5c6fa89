using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the host's network information.
/// </summary>
public record GetNetworkInformation : JsonMessage;
