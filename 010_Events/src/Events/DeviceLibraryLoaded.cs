namespace LensControlService.Events;

/// <summary>
/// The device library started, with its version.
/// </summary>
public record DeviceLibraryLoaded : IEvent
{
    public string Version { get; init; } = "";
}
