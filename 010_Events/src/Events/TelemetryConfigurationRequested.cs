namespace LensControlService.Events;

/// <summary>
/// A policy turned telemetry reporting on or off, or named its server.
/// </summary>
public record TelemetryConfigurationRequested : IEvent
{
    public bool? Enabled { get; init; }
    public string? ServerUrl { get; init; }
}
