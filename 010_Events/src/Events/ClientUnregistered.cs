namespace LensControlService.Events;

/// <summary>
/// A registered client of the socket API has gone.
/// </summary>
public record ClientUnregistered : IEvent
{
    public string Name { get; init; } = "";
}
