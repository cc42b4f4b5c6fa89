using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to cancel a firmware update that is scheduled or running.
/// </summary>
public record CancelDfu : JsonMessage
{
    public Guid DfuRequestId { get; init; }
}
