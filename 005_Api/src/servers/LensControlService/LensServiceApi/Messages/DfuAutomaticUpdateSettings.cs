using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The time window and interval of automatic firmware updates.
/// </summary>
public record DfuAutomaticUpdateSettings : JsonMessage
{
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public string CheckInterval { get; init; } = "";
}
