using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

/// <summary>
/// A camera's picture, or none when it could not be taken.
/// </summary>
public record DeviceSnapshotReceived : IEvent
{
    public string DeviceId { get; init; } = "";
    public Setting? Setting { get; init; }
    public string FrameId { get; init; } = "";
}
