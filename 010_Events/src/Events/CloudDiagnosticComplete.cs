namespace LensControlService.Events;

/// <summary>
/// The cloud connectivity diagnostic has finished.
/// </summary>
public record CloudDiagnosticComplete : IEvent;
