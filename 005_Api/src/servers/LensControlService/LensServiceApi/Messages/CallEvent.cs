using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A softphone call event, for call statistics.
/// </summary>
public record CallEvent : JsonMessage
{
    public CallEventInfo? CallEventInfo { get; init; }
}
