namespace LensControlService.Events;

/// <summary>
/// A client makes a device the primary call-control device.
/// </summary>
public record SetPrimaryDeviceRequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
