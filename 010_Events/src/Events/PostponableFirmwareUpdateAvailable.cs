namespace LensControlService.Events;

/// <summary>
/// A policy offers a firmware update that the user may postpone.
/// </summary>
public record PostponableFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = "";
    public string LensDeviceId { get; init; } = "";
    public string Version { get; init; } = "";
    public int AllowUpdatePostponeTimes { get; init; }
}
