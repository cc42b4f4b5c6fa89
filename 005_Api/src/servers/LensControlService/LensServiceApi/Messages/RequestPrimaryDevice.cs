using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks the device library which device is primary for call control.
/// </summary>
public record RequestPrimaryDevice : JsonMessage;
