namespace LensControlService.Events;

/// <summary>
/// How often the user may postpone a device's updates, for the Lens cloud.
/// </summary>
public record DeviceSoftwareSettingsUpdated : IEvent
{
    public string DeviceId { get; init; } = "";
    public string AllowUpdatePostponeTimes { get; init; } = "";
}
