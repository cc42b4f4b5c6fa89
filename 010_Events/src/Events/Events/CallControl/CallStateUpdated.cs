using LensControlService.Utilities;

namespace LensControlService.Events.Events.CallControl;

/// <summary>
/// A device reports a change of call state.
/// </summary>
public record CallStateUpdated : IEvent
{
    public string DeviceId { get; init; } = "";
    public string CallId { get; init; } = "";
    public CallStateName Name { get; init; }
}
