namespace LensControlService.Events;

/// <summary>
/// A client asks a camera for a picture.
/// </summary>
public record DeviceSnapshotRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public string FrameId { get; init; } = "";
    public bool PresenterTracking { get; init; }
}
