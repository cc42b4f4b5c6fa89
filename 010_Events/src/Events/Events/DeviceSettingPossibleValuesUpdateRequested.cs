namespace LensControlService.Events.Events;

/// <summary>
/// The possible values of a device setting are to be replaced.
/// </summary>
public record DeviceSettingPossibleValuesUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public string SettingName { get; init; } = "";
    public List<string> PossibleValues { get; init; } = new();
}
