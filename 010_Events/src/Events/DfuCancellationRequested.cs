namespace LensControlService.Events;

/// <summary>
/// A scheduled or running firmware update is to be cancelled.
/// </summary>
public record DfuCancellationRequested : IEvent
{
    public Guid DfuRequestId { get; init; }
}
