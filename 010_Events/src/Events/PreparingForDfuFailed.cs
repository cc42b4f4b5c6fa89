namespace LensControlService.Events;

/// <summary>
/// A device could not be prepared for a firmware update.
/// </summary>
public record PreparingForDfuFailed : IEvent
{
    public Guid DfuRequestId { get; init; }
    public string DeviceId { get; init; } = "";
}
