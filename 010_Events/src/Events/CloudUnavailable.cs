namespace LensControlService.Events;

/// <summary>
/// The Lens cloud cannot be reached; cloud queries wait until it can.
/// </summary>
public record CloudUnavailable : IEvent;
