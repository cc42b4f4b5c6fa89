using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Whether the MIRIVO logs have been collected.
/// </summary>
public record MIRIVOLogsCollected : JsonMessage
{
    public Guid RequestId { get; init; }
    public bool Status { get; init; }
    public string Error { get; init; } = "";
}
