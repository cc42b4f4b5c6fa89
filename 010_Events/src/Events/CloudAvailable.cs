namespace LensControlService.Events;

/// <summary>
/// The Lens cloud can be reached again.
/// </summary>
public record CloudAvailable : IEvent
{
}
