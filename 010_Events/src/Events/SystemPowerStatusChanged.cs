namespace LensControlService.Events;

/// <summary>
/// The computer's power status changed (e.g. it went on or off battery power).
/// </summary>
public record SystemPowerStatusChanged : IEvent
{
}
