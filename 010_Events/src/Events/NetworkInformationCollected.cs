namespace LensControlService.Events;

/// <summary>
/// The host's network interfaces have been read.
/// </summary>
public record NetworkInformationCollected : IEvent
{
    public IEnumerable<NetworkInterfaceData> Interfaces { get; init; } = [];
}
