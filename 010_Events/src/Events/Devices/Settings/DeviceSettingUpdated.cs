namespace LensControlService.Events.Devices.Settings;

/// <summary>
/// The result of a setting update request.
/// </summary>
public record DeviceSettingUpdated : IEvent
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = "";
    public bool? LockSetting { get; init; }
}
