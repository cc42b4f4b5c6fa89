namespace LensControlService.Events;

/// <summary>
/// The application registered itself with the Lens cloud.
/// </summary>
public record ApplicationDeviceRegistered : IEvent
{
    public string ApplicationId { get; init; } = "";
    public string Component { get; init; } = "";
}
