/*
 * Updates a software component to a given version in three steps: it looks up the installer URL,
 * downloads the file into the DFU data folder under a time limit, and runs the platform installer.
 * The downloader reports its outcome through its Succeeded and Failed events, which local
 * functions capture into local variables. Those handlers are removed in finally, so the shared
 * downloader does not keep calling into a finished run. Every failure surfaces as an exception,
 * not as a return value.
 */
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary>
/// Updates a software component (Lens Desktop): finds the installer of the version in the catalogue, downloads it
/// into the DFU folder within the given time and runs it through the installer of this operating system.
/// </summary>
public sealed class SoftwareUpdateHandler(
    ILogger<SoftwareUpdateHandler> logger,
    IFirmwareVersionGetter firmwareVersionGetter,
    IWebFileDownloader webFileDownloader,
    IOptions<ConstantsOptions> constantsOptions,
    IServiceProvider serviceProvider) : ISoftwareUpdateHandler
{
    public async Task ExecuteSoftwareUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken)
    {
        // Without a registered installer, this platform cannot install the component, so the call
        // fails before any lookup or download.
        var installer = serviceProvider.GetService<ILensDesktopInstaller>()
            ?? throw new PlatformNotSupportedException("No Lens Desktop installer is available on this system");
        var softwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(component, version, version, isDirectVersionLookup: true);
        // An empty URL means the catalogue has no installer for that component and version.
        if (string.IsNullOrWhiteSpace(softwareInfo.Url))
        {
            throw new InvalidOperationException($"No installer of {component} {version} is available");
        }

        string downloadedFile = "";
        string downloadError = "";
        webFileDownloader.Succeeded += OnSucceeded;
        webFileDownloader.Failed += OnFailed;
        try
        {
            // Linked, so either a shutdown or the time limit stops the download; for example, 30
            // allows 30 minutes.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            timeout.CancelAfter(TimeSpan.FromMinutes(timeoutInMinutesForDownload));
            logger.LogInformation("Downloading {Component} {Version} from {Url}", component, version, softwareInfo.Url);
            await webFileDownloader.DownloadAsync(softwareInfo.Url, constantsOptions.Value.DfuProgramDataPath, timeout.Token);
        }
        finally
        {
            // Removed even when the download throws, so the handlers never outlive this call.
            webFileDownloader.Succeeded -= OnSucceeded;
            webFileDownloader.Failed -= OnFailed;
        }

        // An empty path means Succeeded never fired; downloadError then holds the Failed message,
        // or stays empty if neither event fired.
        if (string.IsNullOrEmpty(downloadedFile))
        {
            throw new InvalidOperationException($"Downloading {component} {version} failed: {downloadError}");
        }

        // The install gets only the shutdown token, so the download time limit does not cut it
        // short.
        if (!await installer.InstallAsync(downloadedFile, new PostInstallConfig(), gracefulShutdownToken))
        {
            throw new InvalidOperationException($"Installing {component} {version} failed");
        }

        logger.LogInformation("{Component} {Version} installed", component, version);

        void OnSucceeded(string path) => downloadedFile = path;
        void OnFailed(string error) => downloadError = error;
    }
}
