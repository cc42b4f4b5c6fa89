namespace LensControlService.Events;

/// <summary>
/// The MIRIVO log archive was written, or why not.
/// </summary>
public record MIRIVOLogsReady : IEvent
{
    public bool Status { get; init; }
    public string Error { get; init; } = "";
    public Guid RequestId { get; init; }
}
