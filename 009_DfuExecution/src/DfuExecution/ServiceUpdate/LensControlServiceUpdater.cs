/*
 * Decides whether the running service should be replaced by a newer installer, downloads that
 * installer and launches it silently. TryUpdateServiceAsync checks the automatic-update setting
 * and the known product version, then takes the download URL either from a pinned policy version
 * or from the firmware version getter. DownloadInstallerAsync saves the file into the DFU
 * program-data folder, and StartUpdate runs it through PowerShell. Every early exit returns false,
 * and true means only that the launcher process started, not that the update finished.
 */
using System.Diagnostics;
using LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.ServiceUpdate;

public sealed class LensControlServiceUpdater : ILensControlServiceUpdater
{
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ILogger<LensControlServiceUpdater> logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IServiceProvider serviceProvider;
    private readonly IClientContextProvider clientContextProvider;
    private readonly IOptions<ServiceAutomaticUpdateOptions> updateSettings;
    private readonly string dfuProgramDataPath;
    private readonly string lensControlServicePid;

    public LensControlServiceUpdater(ILogger<LensControlServiceUpdater> logger, IOptions<ConstantsOptions> constantsOptions, IOptions<ServiceAutomaticUpdateOptions> updateSettings, IFirmwareVersionGetter firmwareVersionGetter, IWebFileDownloader webFileDownloader, IServiceProvider serviceProvider, IClientContextProvider clientContextProvider)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.webFileDownloader = webFileDownloader;
        this.serviceProvider = serviceProvider;
        this.updateSettings = updateSettings;
        this.clientContextProvider = clientContextProvider;
        this.dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        // The Pid is read once here and later serves as the product id when asking for a newer
        // stepped version.
        this.lensControlServicePid = clientContextProvider.Pid;
    }

    public async Task<bool> TryUpdateServiceAsync(PoliciesUpdatePostponeChanged? scheduledServicePolicy, CancellationToken cancellationToken)
    {
        if (!this.updateSettings.Value.EnableAutomaticUpdate)
        {
            logger.LogInformation("Service automatic update is disabled.");
            return false;
        }
        logger.LogInformation("Checking if there is a newer service version to be updated to.");

        string? currentVersion = clientContextProvider.ProductVersion;
        if (string.IsNullOrEmpty(currentVersion))
        {
            logger.LogWarning("Current service version is not available. Aborting update check.");
            return false;
        }
        logger.LogInformation("Current Room version: {CurrentVersion}", currentVersion);

        string? downloadUrl;

        // The pinned policy is used only when it exists, UseLatest is false, and both URL and
        // version are non-blank; otherwise the latest stepped version is looked up.
        if (scheduledServicePolicy is not null &&
            scheduledServicePolicy.UseLatest == false &&
            !string.IsNullOrWhiteSpace(scheduledServicePolicy.ArchiveUrl) &&
            !string.IsNullOrWhiteSpace(scheduledServicePolicy.Version))
        {
            logger.LogInformation("Scheduled service policy update found for version {ScheduledVersion}", scheduledServicePolicy.Version);

            // A result of zero or more means the current version is already at or above the pinned
            // one, so nothing is downloaded.
            if (VersionsHelper.Compare(currentVersion, scheduledServicePolicy.Version) >= 0)
            {
                logger.LogInformation("Current service version ({currentVersion}) matches or exceeds policy version ({policyVersion}).", currentVersion, scheduledServicePolicy.Version);
                return false;
            }

            downloadUrl = scheduledServicePolicy.ArchiveUrl;
        }
        else
        { 
            SteppedFirmwareInfo newFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(lensControlServicePid, currentVersion);
            // An empty returned version means no newer version was found, and this also ends the
            // check.
            if (VersionsHelper.Compare(currentVersion, newFirmwareInfo.Version) >= 0 || string.IsNullOrEmpty(newFirmwareInfo.Version))
            {
                logger.LogInformation("Service is up to date.");
                return false;
            }

            downloadUrl = newFirmwareInfo.Url;
        }

        string? filePath = await DownloadInstallerAsync(downloadUrl, cancellationToken);
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        return StartUpdate(filePath);
    }

    private bool StartUpdate(string filePath)
    {
        logger.LogDebug("Starting service update.");

        // A fresh IProcess is resolved from the container for each update.
        IProcess process = serviceProvider.GetRequiredService<IProcess>();

        // These switches are passed to the started installer so that it runs without prompts and
        // without rebooting the machine.
        const string scoping = "-ArgumentList '/qn /passive /norestart'";
        // The path sits inside a PowerShell single-quoted string, where a quote is escaped by
        // doubling it, so a path like C:\a'b.msi becomes 'C:\a''b.msi'.
        string quotedFilePath = filePath.Replace("'", "''");
        process.StartInfo.FileName = "powershell.exe";
        // -Wait makes PowerShell wait for the installer, but this method returns as soon as
        // PowerShell starts.
        process.StartInfo.Arguments = $"-Command \"Start-Process '{quotedFilePath}' {scoping} -Wait\"";
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;

        return process.Start();
    }

    private async Task<string?> DownloadInstallerAsync(string url, CancellationToken cancellationToken)
    {
        // The local name is the URL's last segment, so a URL ending in /pkg/setup.msi is expected
        // at setup.msi inside the DFU folder.
        string filename = Path.GetFileName(url);
        string filePath = Path.Combine(this.dfuProgramDataPath, filename);

        try
        {
            await webFileDownloader.DownloadAsync(url, this.dfuProgramDataPath, cancellationToken);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to download firmware file");
            return null;
        }
        
        // The file must exist under the expected name, so a downloader that saves it under another
        // name still leads to no update.
        return File.Exists(filePath) ? filePath : null;
    }
}
