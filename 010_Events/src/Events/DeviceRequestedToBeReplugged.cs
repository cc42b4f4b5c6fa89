namespace LensControlService.Events;

/// <summary>
/// The user is to unplug and plug in a device again, for a firmware update to go on.
/// </summary>
public record DeviceRequestedToBeReplugged : IEvent
{
    public Guid RequestId { get; init; }
    public string DeviceId { get; init; } = "";
}
