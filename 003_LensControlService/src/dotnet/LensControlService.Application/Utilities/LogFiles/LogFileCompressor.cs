/*
 * Collects log files from several configured directories and packs them into an in-memory zip
 * archive, which callers either receive as a stream or, for the MIRIVO set, have written to disk.
 * Each public method builds a list of file paths with its own search rules, then hands it to
 * CompressLogPaths. CompressLogPaths skips missing or empty files and adds each remaining file
 * through a temporary copy under the service log directory. All directories and upgrade codes are
 * read once from ConstantsOptions in the constructor and never change afterwards.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;

namespace LensControlService.Utilities.LogFiles;

public sealed class LogFileCompressor : ILogFileCompressor
{
    private readonly ILogger<LogFileCompressor> logger;
    private readonly IFileSystem fileSystem;

    // Private readonly fields for log directory paths
    private readonly IEnumerable<string> logDirectories;
    private readonly string serviceLogDirectory;
    private readonly string installerLogDirectory;
    private readonly string nightlyInstallerLogsDirectory;
    private readonly string adminInstallerLogsPath;
    /// <summary>
    /// The three upgrade codes are not paths: they are text searched for inside installer .log
    /// files to pick which installer logs get collected.
    /// </summary>
    private readonly string upgradeCodeLCS;
    private readonly string upgradeCodeRoom;
    private readonly string upgradeCodeCombined;
    private readonly string mirivoServiceLogPath;
    private readonly string rdcpLogPath;
    private readonly string mirivoPluginLogPath;
    private readonly string audioServiceLogsPath;

    public LogFileCompressor(ILogger<LogFileCompressor> logger, IOptions<ConstantsOptions> constantsOptions, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;

        // Initialize readonly fields
        logDirectories = [constantsOptions.Value.ProgramdataLogsPath];
        serviceLogDirectory = constantsOptions.Value.ServiceLogsProgramDataPath;
        installerLogDirectory = constantsOptions.Value.InstallerLogsTempPath;
        nightlyInstallerLogsDirectory = constantsOptions.Value.NightlyInstallerLogsPath;
        adminInstallerLogsPath = constantsOptions.Value.AdminInstallerLogsPath;
        audioServiceLogsPath = constantsOptions.Value.AudioServiceProgramDataPath;
        upgradeCodeLCS = constantsOptions.Value.UpgradeCodeLCS;
        upgradeCodeRoom = constantsOptions.Value.UpgradeCodeRoom;
        upgradeCodeCombined = constantsOptions.Value.UpgradeCodeCombined;
        mirivoServiceLogPath = constantsOptions.Value.TC10LogPath;
        // The RDCP folder is treated as a subfolder of the TC10 log path, so it moves whenever
        // TC10LogPath is reconfigured.
        rdcpLogPath = fileSystem.Combine(mirivoServiceLogPath, "RDCP");
        mirivoPluginLogPath = constantsOptions.Value.MIRIVOLogPath;
    }

    /// <summary>
    /// Only files matching *.Syslog.Svc* directly in the TC10 directory are included; if that
    /// directory is missing, the result is a valid archive with no entries.
    /// </summary>
    public MemoryStream CompressTC10LogFiles()
    {
        IEnumerable<string> logPaths = GetTC10LogFiles(mirivoServiceLogPath);

        return CompressLogPaths(logPaths, serviceLogDirectory);
    }

    /// <summary>
    /// Gathers .log, .log.gz and .log.zip files from the TC10, MIRIVO plugin and RDCP directories,
    /// and returns true only when a non-empty archive was written to disk.
    /// </summary>
    public bool WriteMIRIVOLogArchive()
    {
        List<string> logPaths = [];
        logPaths.AddRange(GetMIRIVOLogFiles(mirivoServiceLogPath));
        logPaths.AddRange(GetMIRIVOLogFiles(mirivoPluginLogPath));
        logPaths.AddRange(GetMIRIVOLogFiles(rdcpLogPath));
        MemoryStream zipDirectory = CompressLogPaths(logPaths, serviceLogDirectory);

        // Lets bother to write/save it if it contains more than an empty zip file (attempted patch around issue with empty compress being sent)
        if (zipDirectory.Length > 22)
        {
            // A zip with no entries consists only of its 22-byte end-of-central-directory record,
            // so any length above 22 means at least one file was added.
            string mirivoZipFilePath = Path.Join(serviceLogDirectory, "mirivo_logs.zip");
            using Stream stream = fileSystem.CreateFileAndGetStream(mirivoZipFilePath);
            // MemoryStream.WriteTo copies the whole buffer regardless of Position, so the reset
            // done in CompressLogPaths does not affect what is written.
            zipDirectory.WriteTo(stream);
            stream.Close();
            return true;
        }

        return false;
    }

    public MemoryStream CompressLatestLogFiles()
    {
        IEnumerable<string> allLogDirectories = GetAllLogFiles(logDirectories, serviceLogDirectory, installerLogDirectory, nightlyInstallerLogsDirectory, adminInstallerLogsPath, upgradeCodeLCS, upgradeCodeRoom, upgradeCodeCombined);

        return CompressLogPaths(allLogDirectories, serviceLogDirectory);
    }

    /// <summary>
    /// The memory stream is returned open and positioned at 0; the caller owns it and must dispose
    /// it.
    /// </summary>
    private MemoryStream CompressLogPaths(IEnumerable<string> allLogDirectories, string serviceLogDirectory)
    {
        MemoryStream memoryStream = new();
        // leaveOpen is true because disposing the ZipArchive writes the central directory into
        // memoryStream; without it the stream would be closed and unusable by the caller.
        using (ZipArchive zip = new(memoryStream, ZipArchiveMode.Create, true))
        {
            foreach (string sourceFile in allLogDirectories)
            {
                if (fileSystem.FileExists(sourceFile))
                {
                    if (!fileSystem.IsFileEmpty(sourceFile))
                    {
                        // Only the bare file name becomes the entry name, so files with the same
                        // name in different directories each get an entry with that same name.
                        string relativePath = Path.GetFileName(sourceFile);
                        AddFileToZip(zip, sourceFile, relativePath, serviceLogDirectory);
                    }
                    else
                    {
                        logger.LogDebug("Empty log file found for {LogDirectory}, skipped", sourceFile);
                    }
                }
                else
                {
                    logger.LogWarning("Log path {LogDirectory} does not exist, skipped.", sourceFile);
                }
            }
        }

        // The stream sits at its end after the archive is written, so it is rewound here for
        // callers that read it.
        memoryStream.Position = 0;

        return memoryStream;
    }

    /// <summary>
    /// Other logs and the two newest service-run logs are always collected. Installer, audio and
    /// MIRIVO logs are added only on platforms other than macOS. The installer search runs once per
    /// directory and upgrade code pair, nine searches in all, so a file containing two codes is
    /// listed twice.
    /// </summary>
    private IEnumerable<string> GetAllLogFiles(IEnumerable<string> logDirectories, string serviceLogDirectory, string installerLogDirectory, string nightlyInstallerLogsDirectory, string adminInstallerLogsPath, string upgradeCodeLCS, string upgradeCodeRoom, string upgradeCodeCombined)
    {
        List<string> logFiles = [];

        logFiles.AddRange(GetOtherLogFiles(logDirectories));
        logFiles.AddRange(GetServiceRunLogFiles(serviceLogDirectory));

        if (!OperatingSystem.IsMacOS())
        {
            logFiles.AddRange(GetInstallerLogs(installerLogDirectory, upgradeCodeLCS));
            logFiles.AddRange(GetInstallerLogs(installerLogDirectory, upgradeCodeRoom));
            logFiles.AddRange(GetInstallerLogs(installerLogDirectory, upgradeCodeCombined));
            logFiles.AddRange(GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeLCS));
            logFiles.AddRange(GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeRoom));
            logFiles.AddRange(GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeCombined));
            logFiles.AddRange(GetInstallerLogs(adminInstallerLogsPath, upgradeCodeLCS));
            logFiles.AddRange(GetInstallerLogs(adminInstallerLogsPath, upgradeCodeRoom));
            logFiles.AddRange(GetInstallerLogs(adminInstallerLogsPath, upgradeCodeCombined));
            logFiles.AddRange(GetAudioServiceLogs(audioServiceLogsPath));
            logFiles.AddRange(GetMIRIVOLogFiles(mirivoServiceLogPath));
            logFiles.AddRange(GetMIRIVOLogFiles(mirivoPluginLogPath));
            logFiles.AddRange(GetMIRIVOLogFiles(rdcpLogPath));
        }

        return logFiles;
    }

    /// <summary>
    /// The source is copied first and the entry is built from the copy. An IOException from the
    /// copy or the entry creation is logged and that file is left out, while other exceptions
    /// propagate after the finally block cleans up.
    /// </summary>
    private void AddFileToZip(ZipArchive zip, string sourceFilePath, string entryName, string servicelogDirectory)
    {
        // The folder name is the first five characters of a new Guid, so a Guid starting
        // "3f2a9c1e" gives a folder "3f2a9" inside the service log directory.
        string temporaryDirectory = Path.Combine(servicelogDirectory, Guid.NewGuid().ToString()[..5]);
        CreateSecureDirectory(temporaryDirectory);
        string temporaryFileName = Path.GetRandomFileName();
        string temporaryFilePath = Path.Combine(temporaryDirectory, temporaryFileName);

        try
        {
            // Securely copy the file to the temporary location with new random file name and extension (doesn't matter because there will be nothing exe inside of zip file)
            fileSystem.CopyFile(sourceFilePath, temporaryFilePath, true);

            // Add the copied file to the zip archive under the given entry name.
            zip.CreateEntryFromFile(temporaryFilePath, entryName);
        }
        catch (IOException e)
        {
            logger.LogError(e, "Error while copying file");
        }
        finally
        {
            // Cleanup the temporary file after adding it to the zip.
            if (File.Exists(temporaryFilePath))
            {
                File.Delete(temporaryFilePath);
            }

            // The temporary folder is removed only if nothing else is left in it, so a folder
            // holding other entries stays in place.
            if (Directory.Exists(temporaryDirectory) && !Directory.EnumerateFileSystemEntries(temporaryDirectory).Any())
            {
                Directory.Delete(temporaryDirectory);
            }
        }
    }

    /// <summary>
    /// Creates a directory if it doesn't already exist.
    /// </summary>
    /// <param name="path">The path to the directory to create.</param>
    private static void CreateSecureDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Collects files in each existing directory and in its immediate subdirectories, one level
    /// deep only. Within each directory, files are ordered newest first by last write time.
    /// </summary>
    private IEnumerable<string> GetOtherLogFiles(IEnumerable<string> directories)
    {
        List<string> files = [];
        foreach (string directory in directories)
        {
            if (fileSystem.DirectoryExists(directory))
            {
                IEnumerable<FileInfo> directoryFiles = GetAllFile(directory);
                foreach (FileInfo file in directoryFiles)
                {
                    files.Add(file.FullName);
                }

                // A subdirectory entry that no longer exists when checked is skipped rather than
                // causing an error.
                string?[] subDirs = fileSystem.GetDirectories(directory);
                foreach (string? subDir in subDirs)
                {
                    if (fileSystem.DirectoryExists(subDir))
                    {
                        IEnumerable<FileInfo> subDirFiles = GetAllFile(subDir);
                        foreach (FileInfo file in subDirFiles)
                        {
                            files.Add(file.FullName);
                        }
                    }
                }
            }
        }

        return files;
    }

    /// <summary>
    /// Results are ordered newest first; the default "*.*" pattern matches every file name.
    /// </summary>
    private IEnumerable<FileInfo> GetAllFile(string directory, string searchPattern = "*.*")
    {
        return fileSystem.GetFiles(directory, searchPattern)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime);
    }

    private IEnumerable<string> GetTC10LogFiles(string directory)
    {
        return !fileSystem.DirectoryExists(directory) ? []
            : fileSystem.GetFiles(directory, "*.Syslog.Svc*")
                .Select(path => new FileInfo(path))
                .Select(f => f.FullName);
    }

    private IEnumerable<string> GetMIRIVOLogFiles(string directory)
    {
        // Results from the three patterns are concatenated in this order, with no sorting: .log
        // first, then .log.gz, then .log.zip.
        return !fileSystem.DirectoryExists(directory) ? []
            : fileSystem.GetFiles(directory, "*.log").Concat(fileSystem.GetFiles(directory, "*.log.gz")).Concat(fileSystem.GetFiles(directory, "*.log.zip"))
                .Select(path => new FileInfo(path))
                .Select(f => f.FullName);
    }

    private IEnumerable<string> GetServiceRunLogFiles(string directory)
    {
        // Keeps the two most recently written .log files; a directory with one such file yields
        // just that one.
        return fileSystem.GetFiles(directory, "*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime)
            .Take(2)
            .Select(f => f.FullName);
    }

    private IEnumerable<string> GetInstallerLogs(string directory, string searchString)
    {
        // The Where filter reads each file's full text only when the sequence is enumerated, which
        // happens inside AddRange in GetAllLogFiles.
        return !fileSystem.DirectoryExists(directory) ? []
            : fileSystem.GetFiles(directory, "*.log")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTime)
                .Where(file => FileContainsString(file.FullName, searchString))
                .Select(f => f.FullName);
    }

    private IEnumerable<string> GetAudioServiceLogs(string directory)
    {
        // A blank or whitespace path yields no files, because the check stops before the directory
        // is looked up.
        return string.IsNullOrWhiteSpace(directory) || !fileSystem.DirectoryExists(directory) ? []
            : fileSystem.GetFiles(directory, "*.txt")
                .Select(path => new FileInfo(path))
                .Select(f => f.FullName);
    }

    /// <summary>
    /// Files that cannot be read because access is denied or an I/O error occurs count as
    /// non-matching, so the search goes on instead of failing. Other exception types still
    /// propagate.
    /// </summary>
    private bool FileContainsString(string filePath, string searchString)
    {
        try
        {
            return fileSystem.ReadAllText(filePath).Contains(searchString);
        }
        catch (UnauthorizedAccessException e)
        {
            logger.LogError(e, "Error reading file {Filepath}", filePath);
            return false;
        }
        catch (IOException e)
        {
            logger.LogError(e, "Error reading file {Filepath}", filePath);
            return false;
        }
    }
}
