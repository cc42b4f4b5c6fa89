namespace LensControlService.Events;

/// <summary>
/// The firmware that a device is to be updated to changed: its archive, version and upgrade steps.
/// </summary>
public record FirmwareUpdateRequestChanged : IEvent
{
    public string DeviceId { get; init; } = "";
    public string ArchiveUrl { get; init; } = "";
    public string Version { get; init; } = "";
    public List<string> SteppedVersionsList { get; init; } = [];
    public string IsExplicitTarget { get; init; } = "";
}
