namespace LensControlService.Events;

/// <summary>
/// Progress of a Lens Desktop software update.
/// </summary>
public record LensDesktopUpdateStatusEvent : IEvent
{
    public bool UpdateInProgress { get; init; }
    public string Version { get; init; } = "";
    public bool Success { get; init; }
}
