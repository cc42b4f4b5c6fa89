using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// A known device changed.
/// </summary>
public record DeviceUpdated : IEvent
{
    public DeviceData Properties { get; init; } = new();
}
