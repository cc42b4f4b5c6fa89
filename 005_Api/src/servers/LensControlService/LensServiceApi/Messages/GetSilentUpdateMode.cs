using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks whether the application and the devices update without asking.
/// </summary>
public record GetSilentUpdateMode : JsonMessage;
