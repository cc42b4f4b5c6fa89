using LensControlService.Events.Data;

namespace LensControlService.Events;

/// <summary>
/// A softphone's state has changed in a call-control client.
/// </summary>
public record SoftphoneStatusChangeApplied : IEvent
{
    public SoftphoneData Softphone { get; init; } = new();
}
