using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Whether a call is in progress.
/// </summary>
public record CallsStateUpdated : JsonMessage
{
    public bool CallInProgress { get; init; }
}
