using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>
/// The progress of a software component's update.
/// </summary>
public record SoftwareUpdateExecutionStatusChanged : IEvent
{
    public string Component { get; init; } = "";
    public SoftwareUpdateStatus Status { get; init; }
    public string SoftwareUpdateErrorReason { get; init; } = "";
    public long? DownloadTotalSize { get; init; }
    public long? DownloadProgress { get; init; }
}
