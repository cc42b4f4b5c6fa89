namespace LensControlService.Events;

/// <summary>
/// A policy set the telemetry reporting of a device, which the Lens cloud records in the device's entity.
/// </summary>
public record TelemetryZooEntityUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public bool ReportsEnabled { get; init; }
    public string? ReportsServer { get; init; }
}
