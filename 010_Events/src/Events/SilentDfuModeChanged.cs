namespace LensControlService.Events;

/// <summary>
/// Whether devices are updated without asking has changed.
/// </summary>
public record SilentDfuModeChanged : IEvent
{
    public bool SilentDevicesUpdate { get; init; }
}
