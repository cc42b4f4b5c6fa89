using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the state of each softphone.
/// </summary>
public record GetSoftphoneStatuses : JsonMessage;
