namespace LensControlService.Events;

/// <summary>
/// The host's system information has been read.
/// </summary>
public record SystemInformationCollected : IEvent
{
    public SystemInformationData SystemInformation { get; init; } = new();
}
