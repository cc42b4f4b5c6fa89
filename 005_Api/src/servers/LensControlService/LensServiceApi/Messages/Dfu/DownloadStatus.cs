namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The state of a firmware file download.
/// </summary>
public enum DownloadStatus
{
    None,
    NotStarted,
    NotNeeded,
    Downloading,
    InProcess,
    Downloaded,
    Download_Complete,
    Succeeded,
    Failed,
    Download_Failed,
    Cancelled,
}
