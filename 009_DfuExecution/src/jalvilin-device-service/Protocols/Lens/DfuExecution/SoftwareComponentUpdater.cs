/*
 * Checks each installed software component for a newer stepped version and silently installs it,
 * one component at a time. The public entry point reads component ids and versions from the system
 * database. For each entry it asks the firmware version getter for the next version, then
 * downloads that installer into the DFU program data folder, reusing a file already there. It then
 * runs the installer through a process object taken from the service provider and waits for it to
 * finish. Failures are logged rather than thrown, so one bad component does not stop the rest of
 * the loop.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution;

internal class SoftwareComponentUpdater : ISoftwareComponentUpdater
{
    public SoftwareComponentUpdater(
        ILoggerFactory loggerFactory,
        IOptions<ConstantsOptions> constantsOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        IWebFileDownloader webFileDownloader,
        IServiceProvider serviceProvider,
        ISystemDatabase systemDatabase,
        IFileSystem fileSystem)
    {
        this.logger = loggerFactory.CreateLogger<SoftwareComponentUpdater>();
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.webFileDownloader = webFileDownloader;
        this.serviceProvider = serviceProvider;
        this.systemDatabase = systemDatabase;
        this.fileSystem = fileSystem;
        this.dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
    }

    public async Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Checking if there is software component to be updated");

        // Each entry maps a component id (Key) to its installed version (Value); entries with no
        // version are skipped, since there is nothing to compare against.
        var installedcomponents = systemDatabase.GetInstalledCalveBex();
        foreach (var kvp in installedcomponents)
        {
            if (string.IsNullOrEmpty(kvp.Value))
            {
                logger.LogWarning("Installed component {InstalledcomponentKey} has no version", kvp.Key);
                continue;
            }
            // Awaited inside the loop, so updates run in sequence and never overlap.
            await UpdateSoftwareComponentAsync(kvp.Key, kvp.Value, cancellationToken);
        }
    }

    private async Task UpdateSoftwareComponentAsync(string componentId, string componentVersion, CancellationToken cancellationToken)
    {
        var steppedFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, componentVersion);
        // A result of zero or more means the installed version is the same as or newer than the
        // offered one, so nothing is downloaded. For example, installed "1.2.0" against offered
        // "1.3.0" gives a negative result and the update goes ahead.
        if (VersionsHelper.Compare(componentVersion, steppedFirmwareInfo.Version) >= 0)
        {
            logger.LogTrace("No need to update component: {InstalledcomponentKey}", componentId);
            return;
        }

        var filePath = await DownloadUpdateAsync(steppedFirmwareInfo.Url, cancellationToken);
        if (!string.IsNullOrEmpty(filePath))
        {
            logger.LogInformation("Starting process to update component: {InstalledcomponentKey}", componentId);
            // The file extension picks the silent-install switches: "/s /v\"/qn\"" for an exe and
            // "/qn" for an msi.
            if (filePath.EndsWith("exe"))
            {
                await StartUpdateProcessAsync(filePath, "/s /v\"/qn\"");
            }
            else if (filePath.EndsWith("msi"))
            {
                await StartUpdateProcessAsync(filePath, "/qn");
            }
            else
            {
                logger.LogError("Unsupported file type found for component: {InstalledcomponentKey} ({filePath})", componentId, filePath);
            }
        }
        else
        {
            logger.LogError("No DFU file found for component: {InstalledcomponentKey}", componentId);
        }
    }

    private async Task<string> DownloadUpdateAsync(string url, CancellationToken cancellationToken)
    {
        // The local name is the last segment of the URL, so a URL ending in "/tool.msi" maps to
        // tool.msi inside dfuProgramDataPath. A file with that name already on disk is returned
        // without downloading.
        var filename = Path.GetFileName(url);
        var filePath = Path.Combine(dfuProgramDataPath, filename);
        if (fileSystem.FileExists(filePath))
        {
            return filePath;
        }

        try
        {
            await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to download firmware file");
            return null;
        }
        // The download is only counted as successful if a file now exists at the expected path;
        // otherwise null is returned and the caller logs that no DFU file was found.
        return fileSystem.FileExists(filePath) ? filePath : null;
    }

    private async Task StartUpdateProcessAsync(string path, string arguments)
    {
        var process = serviceProvider.GetRequiredService<IProcess>();
        // Executables are launched directly. Other files go through PowerShell's Start-Process
        // -Wait, so that waiting on PowerShell also covers the installer it starts.
        if (path.EndsWith(".exe"))
        {
            process.StartInfo.FileName = path;
            process.StartInfo.Arguments = arguments;

        }
        else
        {
            process.StartInfo.FileName = "powershell.exe";
            // The path and the arguments sit inside single-quoted PowerShell strings, so single
            // quotes must be doubled; for example a'b becomes a''b.
            process.StartInfo.Arguments = $"-Command \"Start-Process '{EscapeSingleQuoted(path)}' -ArgumentList '{EscapeSingleQuoted(arguments)}' -Wait\"";
        }

        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;

        process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
        process.EnableRaisingEvents = true;
        process.Start();
        // Awaiting the exit keeps the next component from starting before this installer has
        // finished.
        await process.WaitForExitAsync();
        process.Close();
    }

    private static string EscapeSingleQuoted(string value)
    {
        // A null value stays null instead of throwing.
        return value?.Replace("'", "''");
    }

    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ILogger<SoftwareComponentUpdater> logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IServiceProvider serviceProvider;
    private readonly ISystemDatabase systemDatabase;
    private readonly IFileSystem fileSystem;
    private readonly string dfuProgramDataPath;
}
