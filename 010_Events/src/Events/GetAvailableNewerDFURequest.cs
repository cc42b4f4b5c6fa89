namespace LensControlService.Events;

/// <summary>
/// A client asked whether newer firmware is available for a device.
/// </summary>
public record GetAvailableNewerDFURequest : IEvent
{
    public string DeviceId { get; init; } = "";
}
