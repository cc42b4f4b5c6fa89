namespace LensControlService.Events;

/// <summary>
/// Marker of everything that travels on the service's event bus.
/// </summary>
public interface IEvent
{
}
