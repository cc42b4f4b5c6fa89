using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the progress of the firmware updates that have not finished.
/// </summary>
public record GetDfuExecutionStatuses : JsonMessage;
