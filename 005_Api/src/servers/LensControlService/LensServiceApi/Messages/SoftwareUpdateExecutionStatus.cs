/*
 * Reports one software component's update progress to clients as a JSON message, with a status, an
 * error reason and the sizes.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The progress of a software component's update.
/// </summary>
public record SoftwareUpdateExecutionStatus : JsonMessage
{
    public string Component { get; init; } = "";
    public SoftwareUpdateStatus Status { get; init; }
    public string SoftwareUpdateErrorReason { get; init; } = "";
    /// <summary>
    /// Both sizes are nullable, so a size that is not known is left unset rather than sent as zero.
    /// </summary>
    public long? SoftwareTotalSize { get; init; }
    public long? SoftwareDownloadedSize { get; init; }
}
