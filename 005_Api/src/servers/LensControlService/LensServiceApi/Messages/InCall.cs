using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Whether a softphone of the client is in a call.
/// </summary>
public record InCall : JsonMessage
{
    public bool IsInCall { get; init; }
}
