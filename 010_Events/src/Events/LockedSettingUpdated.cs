namespace LensControlService.Events;

/// <summary>
/// A policy has locked or unlocked a setting of a device or of the application.
/// </summary>
public record LockedSettingUpdated : IEvent
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
    public object? Value { get; init; }
    public bool? LockSetting { get; init; }
}
