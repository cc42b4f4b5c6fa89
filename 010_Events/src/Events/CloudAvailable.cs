namespace LensControlService.Events;

/// <summary>
/// The Lens cloud can be reached.
/// </summary>
public record CloudAvailable : IEvent;
