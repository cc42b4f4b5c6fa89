using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.LogFiles;

/// <summary>
///     Interface for log upload
/// </summary>
public interface ILogFilesUploader
{
    /// <summary>
    /// Uploads the log files to blob storage
    /// </summary>
    /// <param name="path">Path of client log</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>UploadDiagnosticsData</returns>
    Task<UploadDiagnosticsData> UploadClientLogsAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Uploads the log files to blob storage
    /// </summary>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>UploadDiagnosticsData</returns>
    Task<UploadDiagnosticsData> UploadRoomLogsAsync(CancellationToken cancellationToken);
    
    /// <summary>
    /// Uploads the log files to blob storage for device
    /// </summary>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <param name="deviceId">The device Id</param>
    /// <returns>UploadDiagnosticsData</returns>
    Task<UploadDiagnosticsData> UploadTC10LogsAsync(CancellationToken cancellationToken, string deviceId);

    /// <summary>
    /// Creates a temporary directory to download logs
    /// </summary>
    /// <returns>The temporary log download directory</returns>
    string CreateTemporaryLogDirectory();
}
