namespace LensControlService.Events;

/// <summary>
/// The user is asked to allow a camera snapshot.
/// </summary>
public record SnapshotConsentRequested : IEvent
{
    public string FrameId { get; init; } = "";
}
