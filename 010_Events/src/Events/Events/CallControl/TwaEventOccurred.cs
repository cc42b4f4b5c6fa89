namespace LensControlService.Events.Events.CallControl;

/// <summary>
/// A device reports a talk-while-muted event.
/// </summary>
public record TwaEventOccurred : IEvent
{
    public string DeviceId { get; init; } = "";
}
