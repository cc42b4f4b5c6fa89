/*
 * Uploads diagnostic log archives through the device client and reports the outcome as a status
 * code with data. Each public upload method gets a stream (an opened file or an archive from the
 * compressor), picks a name prefix and suffix, and calls one shared helper that timestamps the
 * name and uploads. Any exception is logged and becomes a status 500 result holding its message
 * instead of being thrown.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Interfaces;
using LensControlService.LensMessaging.LogFiles;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using System.Security.Principal;
using System.Security.AccessControl;

namespace LensControlService.LensMessaging
{
    public sealed class LogFilesUploader : ILogFilesUploader
    {
        private readonly ILogger<LogFilesUploader> logger;
        private readonly IFileSystem fileSystem;
        private readonly ILensDeviceClient lensDeviceClient;
        private readonly ILogFileCompressor logFileCompressor;

        public LogFilesUploader(
            ILogger<LogFilesUploader> logger,
            IFileSystem fileSystem,
            ILensDeviceClient lensDeviceClient,
            ILogFileCompressor logFileCompressor)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.lensDeviceClient = lensDeviceClient;
            this.logFileCompressor = logFileCompressor;
        }

        public async Task<UploadDiagnosticsData> UploadClientLogsAsync(string path, CancellationToken cancellationToken)
        {
            try
            {
                // The using declaration keeps the file stream open until the awaited upload
                // finishes, then disposes it whether the upload succeeds or fails.
                using var stream = fileSystem.OpenRead(path);
                return await UploadLogFileAsync(stream, "client", "diag", cancellationToken);
            }
            catch (Exception ex)
            {
                // A failure to open the path, such as a missing file, ends up here as a 500 result
                // rather than propagating, and so does cancellation.
                return HandleException(ex);
            }
        }

        public async Task<UploadDiagnosticsData> UploadRoomLogsAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var dataStream = logFileCompressor.CompressLatestLogFiles();
                return await UploadLogFileAsync(dataStream, "pcroom", "diag", cancellationToken);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        public async Task<UploadDiagnosticsData> UploadTC10LogsAsync(CancellationToken cancellationToken, string deviceId)
        {
            try
            {
                using var dataStream = logFileCompressor.CompressTC10LogFiles();
                // A null deviceId throws on ToUpper inside the try and so yields a 500 result; for
                // deviceId "ab12" the prefix becomes "AB12/tc10".
                return await UploadLogFileAsync(dataStream, $"{deviceId.ToUpper()}/tc10", "deviceLogs", cancellationToken);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        public string CreateTemporaryLogDirectory()
        {
            // A fresh GUID under the system temp path makes the name unique per call, and
            // CreateDirectory returns the info used for the access-control change below.
            var tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var tempDirectoryInfo = Directory.CreateDirectory(tempDirectory);

            // Access-control changes are made only on Windows; on other platforms the directory
            // keeps its default permissions.
            if (OperatingSystem.IsWindows())
            {
                var directorySecurity = tempDirectoryInfo.GetAccessControl();
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null!),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                tempDirectoryInfo.SetAccessControl(directorySecurity);
            }

            return tempDirectory;
        }

        private async Task<UploadDiagnosticsData> UploadLogFileAsync(
            Stream dataStream,
            string diagnosticFilePrefix,
            string diagnosticFileSuffix,
            CancellationToken cancellationToken)
        {
            // The timestamp is in UTC with second resolution; with prefix "client" and suffix
            // "diag", the name has the form client-yyyyMMdd-HHmmss-diag.zip.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var fileNameToUpload = $"{diagnosticFilePrefix}-{timestamp}-{diagnosticFileSuffix}.zip";
            var uploadDiagnosticsData = await lensDeviceClient.UploadLogFilesToBlobStorage(
                dataStream,
                fileNameToUpload,
                cancellationToken);

            // Only the status code and data from the client's result are copied into a new object
            // for the caller.
            return new UploadDiagnosticsData
            {
                StatusCode = uploadDiagnosticsData.StatusCode,
                Data = uploadDiagnosticsData.Data
            };
        }

        private UploadDiagnosticsData HandleException(Exception ex)
        {
            // Status 500 signals a server-side failure, and the exception message becomes Data so
            // the returned result carries the reason.
            logger.LogError(ex, "Error in handling upload diagnostics message");
            return new UploadDiagnosticsData
            {
                StatusCode = 500,
                Data = ex.Message
            };
        }
    }
}
