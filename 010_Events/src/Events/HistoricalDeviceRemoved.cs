namespace LensControlService.Events;

/// <summary>
/// A previously connected device was forgotten.
/// </summary>
public record HistoricalDeviceRemoved : IEvent
{
    public string DeviceId { get; init; } = "";
}
