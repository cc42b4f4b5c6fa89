using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A message for the softphones, relayed as it comes to the clients that subscribe to it.
/// </summary>
public record TargetSoftphone : JsonMessage;
