using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensMessaging.DeviceData;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.LensMessaging.DeviceLoggingHelper;

/// <summary>
///     Interface for directory helper
/// </summary>
public interface IDeviceLoggingHelper
{
    /// <summary>
    ///     Checks if a file exists or created after a time of downloading remote logs
    /// </summary>
    /// <param name="filePath">The file path</param>
    /// <param name="cancellation">The cancellation token</param>
    /// <returns>True if the file is found</returns>
    Task<bool> WaitForFileCreationAsync(string filePath, CancellationToken cancellation);

    /// <summary>
    ///     Returns full path to log folder by device ID
    /// </summary>
    /// <param name="deviceId">The device id</param>
    /// <returns>device log path for device</returns>
    string GetDeviceLogPath(string deviceId);

    /// <summary>
    /// Uploads logs to blob storage
    /// </summary>
    /// <param name="path">The path of the log file</param>
    /// <param name="fileName">The file name</param>
    /// <param name="deviceId">The device id</param>
    /// <param name="cancellation">The cancellation token</param>
    /// <returns>The UploadDiagnosticsData</returns>
    /// <exception cref="Exception">Exception during upload</exception>
    /// <exception cref="FileNotFoundException">File does not exist</exception>
    Task<UploadDiagnosticsData> UploadDeviceLogs(string path, string fileName, string deviceId, CancellationToken cancellation);
}

/// <summary>
/// Keeps device log files in one folder per device under the configured DevicesDataLogsPath, waits
/// for a downloaded file to appear, and uploads a file to blob storage.
/// </summary>
internal sealed class DeviceLoggingHelper(
    ILogger<DeviceLoggingHelper> logger,
    IOptions<ConstantsOptions> constantsOptions,
    ILensDeviceClient lensDeviceClient,
    IFileSystem fileSystem,
    IOptions<LensOptions> lensOptions) : IDeviceLoggingHelper
{
    private ILogger<DeviceLoggingHelper> m_logger = logger;
    private ILensDeviceClient m_lensDeviceClient = lensDeviceClient;
    private IFileSystem m_fileSystem = fileSystem;
    private readonly string devicesDataLogsPath = constantsOptions.Value.DevicesDataLogsPath;
    private readonly double remoteLogDownloadTimeoutSeconds = lensOptions.Value.RemoteLogDownloadTimeoutSeconds;

    public string GetDeviceLogPath(string deviceId)
    {
        // The timestamp is UTC with second resolution, so two calls for the same device within one
        // second return the same file name.
        var logFileName = $"{deviceId}-{DateTime.UtcNow:yyyyMMd-HHmmss}-deviceLogs.gz";
        var devicesDirectoryPath = m_fileSystem.Combine(devicesDataLogsPath, deviceId);
        // The folder is created as a side effect of building the path. A failure is only logged,
        // so the path is still returned even if the folder does not exist.
        CreateDirectoryForDownloadLogs(devicesDirectoryPath);
        return m_fileSystem.Combine(devicesDirectoryPath, logFileName);
    }

    private void CreateDirectoryForDownloadLogs(string path)
    {
        try
        {
            // create directory if doesn't exist
            if (!m_fileSystem.DirectoryExists(path))
            {
                m_fileSystem.CreateDirectory(path);
            }
        }
        catch (Exception ex)
        {
            // The error is swallowed so the caller still gets a path; a later write to that path
            // fails instead.
            m_logger.LogError("Error setting up device log directory and/or log files. {E}", ex);
        }
    }

    public async Task<bool> WaitForFileCreationAsync(string filePath, CancellationToken cancellation)
    {
        // The deadline comes from RemoteLogDownloadTimeoutSeconds. With zero or a negative value
        // the loop never runs, so the file is not checked once and the result is false. With 30
        // seconds and the 500 ms delay, the file is checked about 60 times.
        var endTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(remoteLogDownloadTimeoutSeconds));
        while (DateTime.UtcNow < endTime && !cancellation.IsCancellationRequested)
        {
            if (m_fileSystem.FileExists(filePath))
            {
                m_logger.LogDebug("File found at {FilePath}", filePath);
                return true;
            }

            // Cancellation during the delay throws instead of returning false. Cancellation that
            // is already requested when the loop condition is checked returns false.
            await Task.Delay(500, cancellation);
        }

        return false;
    }

    public async Task<UploadDiagnosticsData> UploadDeviceLogs(string path, string fileName, string deviceId, CancellationToken cancellation)
    {
        var logUploadResult = new UploadDiagnosticsData();

        // This check sits outside the try, so a missing file throws FileNotFoundException without
        // also logging the upload error.
        if (!m_fileSystem.FileExists(path))
        {
            m_logger.LogError("file {Path} doesn't exist, canceling file upload.", path);
            throw new FileNotFoundException("Device logs file doesn't exist, upload not possible.", path);
        }

        try
        {
            cancellation.ThrowIfCancellationRequested();
            // The upper-cased device id becomes a folder prefix: "ab1" and "x.gz" give "AB1/x.gz".
            // ToUpper uses the current culture.
            var fileUploadName = deviceId.ToUpper() + "/" + fileName;

            using var zipFileStream = m_fileSystem.OpenRead(path);
            using var zipMemoryStream = new MemoryStream();
            // The whole file is buffered in memory, so memory use grows with the log size.
            zipFileStream.CopyTo(zipMemoryStream);

            // CopyTo leaves the position at the end. Without this rewind the upload would read
            // nothing.
            zipMemoryStream.Position = 0;
            logUploadResult = await m_lensDeviceClient.UploadLogFilesToBlobStorage(zipMemoryStream, fileUploadName, cancellation);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Error uploading device logs for {DeviceId}", deviceId);
            throw;
        }

        return logUploadResult;
    }
}
