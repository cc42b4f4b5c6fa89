namespace LensControlService.Events;

/// <summary>
/// A device is to be reset to its factory settings.
/// </summary>
public record DeviceResetRequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
