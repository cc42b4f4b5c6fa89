/*
 * Carries one softphone call event: which call, device, plugin and session it belongs to, its
 * direction, line type, state and user action, plus duration and time. Every string defaults to
 * empty instead of null; EventTime stays as text and is not parsed here.
 */
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A softphone call event: the call, its device, state and source.
/// </summary>
public record CallEventInfo
{
    public string CallId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public CallDirection Direction { get; init; }
    public int Duration { get; init; }
    public string EventTime { get; init; } = "";
    public CallLineType LineType { get; init; }
    public CallStateName Name { get; init; }
    public string PluginId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string SoftphoneVersion { get; init; } = "";
    public string Source { get; init; } = "";
    public string Type { get; init; } = "";
    public CallUserAction UserAction { get; init; }
}
