namespace LensControlService.Events;

/// <summary>
/// A client asks which device is the primary call-control device.
/// </summary>
public record GetPrimaryDeviceRequested : IEvent
{
}
