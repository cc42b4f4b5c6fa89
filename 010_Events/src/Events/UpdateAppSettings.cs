using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Application settings for the clients, by name, with their values and statuses.
/// </summary>
public record UpdateAppSettings : IEvent
{
    public Dictionary<string, AppSettingValue> Settings { get; init; } = new();

    public record AppSettingValue
    {
        public string Value { get; init; } = "";
        public List<SettingStatus>? Statuses { get; init; }
    }
}
