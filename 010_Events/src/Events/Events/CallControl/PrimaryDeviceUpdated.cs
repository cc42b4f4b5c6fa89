namespace LensControlService.Events.Events.CallControl;

/// <summary>
/// The device library reports a new primary call-control device.
/// </summary>
public record PrimaryDeviceUpdated : IEvent
{
    public string DeviceId { get; init; } = "";
}
