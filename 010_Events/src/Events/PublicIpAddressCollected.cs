namespace LensControlService.Events;

/// <summary>
/// The host's public IP address has been found.
/// </summary>
public record PublicIpAddressCollected : IEvent
{
    public string PublicIp { get; init; } = "";
}
