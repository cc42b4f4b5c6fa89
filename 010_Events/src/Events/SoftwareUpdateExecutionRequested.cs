namespace LensControlService.Events;

/// <summary>
/// A software component is to be updated to a version.
/// </summary>
public record SoftwareUpdateExecutionRequested : IEvent
{
    public string Component { get; init; } = "";
    public string TargetVersion { get; init; } = "";
}
