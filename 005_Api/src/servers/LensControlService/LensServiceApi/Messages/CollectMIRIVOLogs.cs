using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to collect the MIRIVO logs; the result comes as MIRIVOLogsCollected.
/// </summary>
public record CollectMIRIVOLogs : JsonMessage
{
    public Guid RequestId { get; init; }
}
