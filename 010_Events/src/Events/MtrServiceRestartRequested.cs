namespace LensControlService.Events;

/// <summary>
/// The Microsoft Teams Rooms service is to be restarted.
/// </summary>
public record MtrServiceRestartRequested : IEvent
{
}
