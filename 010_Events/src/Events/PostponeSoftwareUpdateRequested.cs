namespace LensControlService.Events;

/// <summary>
/// The user postponed the update of a software component.
/// </summary>
public record PostponeSoftwareUpdateRequested : IEvent
{
    public string Component { get; init; } = "";
}
