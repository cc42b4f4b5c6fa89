namespace LensControlService.Events;

/// <summary>
/// A client asks for a monitor's firmware update.
/// </summary>
public record DisplayFirmwareUpdateExecutionRequested : IEvent
{
    public string DeviceId { get; init; } = "";
}
