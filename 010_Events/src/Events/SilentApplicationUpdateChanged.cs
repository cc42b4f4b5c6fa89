namespace LensControlService.Events;

/// <summary>
/// Whether the application updates itself without asking has changed.
/// </summary>
public record SilentApplicationUpdateChanged : IEvent
{
    public bool SilentApplicationSoftwareUpdate { get; init; }
}
