/*
 * Reports a firmware update's state for one request and device; the optional sizes and error code
 * are nullable so a message can leave them out, and Progress is text.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The progress of a firmware update.
/// </summary>
public record DfuExecutionStatus : JsonMessage
{
    public Guid DfuRequestId { get; init; }
    public string DeviceId { get; init; } = "";
    public DfuStatus Status { get; init; }
    public DownloadStatus FirmwareDownloadStatus { get; init; }
    public long? FirmwareSize { get; init; }
    public long? FirmwareDownloadedSize { get; init; }
    public string Progress { get; init; } = "";
    public int? ErrorCode { get; init; }
    public string FirmwareVersion { get; init; } = "";
}
