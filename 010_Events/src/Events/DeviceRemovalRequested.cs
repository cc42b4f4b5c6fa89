namespace LensControlService.Events;

/// <summary>
/// A previously connected device is to be forgotten.
/// </summary>
public record DeviceRemovalRequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
