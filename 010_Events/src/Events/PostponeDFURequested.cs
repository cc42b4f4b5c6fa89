namespace LensControlService.Events;

/// <summary>
/// The user postponed the firmware update offered for a device.
/// </summary>
public record PostponeDFURequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
