namespace LensControlService.Events;

/// <summary>
/// The computer is going to sleep.
/// </summary>
public record MachineIsAboutToGoToSleep : IEvent
{
}
