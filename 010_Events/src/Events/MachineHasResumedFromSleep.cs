namespace LensControlService.Events;

/// <summary>
/// The computer woke up.
/// </summary>
public record MachineHasResumedFromSleep : IEvent
{
}
