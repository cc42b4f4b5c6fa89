namespace LensControlService.Events;

/// <summary>
/// A device setting that a policy holds at a value, which users cannot change.
/// </summary>
public record LockedSetting(string SettingName, object? Value);
