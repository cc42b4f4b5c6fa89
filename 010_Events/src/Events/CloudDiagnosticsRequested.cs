namespace LensControlService.Events;

/// <summary>
/// A diagnostic of the connections to the cloud's endpoints is asked for.
/// </summary>
public record CloudDiagnosticsRequested : IEvent;
