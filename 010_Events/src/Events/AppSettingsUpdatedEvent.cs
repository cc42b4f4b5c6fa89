namespace LensControlService.Events;

/// <summary>
/// Settings of the application changed, each with its value and the values it accepts.
/// </summary>
public record AppSettingsUpdatedEvent : IEvent
{
    public AppSetting[] Settings { get; init; } = [];

    public record AppSetting
    {
        public string Name { get; init; } = "";
        public string? Value { get; init; }
        public AppSettingConstraints? Constraints { get; init; }
    }

    public record AppSettingConstraints
    {
        public string[]? PossibleValues { get; init; }
    }
}
