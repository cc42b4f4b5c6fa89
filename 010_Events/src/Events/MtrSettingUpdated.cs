namespace LensControlService.Events;

/// <summary>
/// A room-system setting has been written, or failed to.
/// </summary>
public record MtrSettingUpdated : IEvent
{
    public string Name { get; init; } = "";
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = "";
}
