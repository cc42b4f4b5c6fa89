namespace LensControlService.Events;

/// <summary>
/// A client of the socket API has registered under its name.
/// </summary>
public record ClientRegistered : IEvent
{
    public string Name { get; init; } = "";
}
