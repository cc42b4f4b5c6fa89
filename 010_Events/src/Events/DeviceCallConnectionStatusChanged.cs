namespace LensControlService.Events;

/// <summary>
/// A client reports the call connection status of a softphone.
/// </summary>
public record DeviceCallConnectionStatusChanged : IEvent
{
    public string CallStatus { get; init; } = "";
    public string Source { get; init; } = "";
}
