using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks the call-control client for its primary device.
/// </summary>
public record GetPrimaryDevice : JsonMessage;
