namespace LensControlService.Events;

/// <summary>
/// A setting of the room system is to be changed.
/// </summary>
public record MtrSettingUpdateRequested : IEvent
{
    public string Name { get; init; } = "";
    public object? Value { get; init; }
}
