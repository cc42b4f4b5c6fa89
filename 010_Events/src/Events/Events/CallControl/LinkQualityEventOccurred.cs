namespace LensControlService.Events.Events.CallControl;

/// <summary>
/// A device reports its radio link quality.
/// </summary>
public record LinkQualityEventOccurred : IEvent
{
    public string DeviceId { get; init; } = "";
}
