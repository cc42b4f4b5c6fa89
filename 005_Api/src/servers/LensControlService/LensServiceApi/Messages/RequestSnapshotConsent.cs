using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks the user to allow a camera snapshot.
/// </summary>
public record RequestSnapshotConsent : JsonMessage
{
    public string FrameId { get; init; } = "";
}
