/*
 * Installs an MSI package by running msiexec hidden, with no UI and no restart, and waiting for it
 * to exit. The process object comes from the service provider on each call. The exit code alone
 * decides whether the install counts as done.
 */
using System.Diagnostics;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Msi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

/// <summary>
/// Installs Lens Desktop on Windows: runs its MSI package quietly with msiexec and waits for it.
/// </summary>
public sealed class LensDesktopInstaller(ILogger<LensDesktopInstaller> logger, IServiceProvider serviceProvider) : ILensDesktopInstaller
{
    public async Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken cancellationToken)
    {
        var process = serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = "msiexec.exe";
        // /i installs the package, /qn shows no UI and /norestart suppresses the reboot; the path
        // is quoted so that spaces survive.
        process.StartInfo.Arguments = $"/i \"{installable}\" /qn /norestart";
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.UseShellExecute = false;
        logger.LogInformation("Installing {Installable}", installable);
        process.Start();
        await process.WaitForExitAsync(cancellationToken);
        // Read before Close, which releases the process.
        int exitCode = process.ExitCode;
        process.Close();
        // Codes that mean a reboot was started or is needed also count as installed, so an install
        // that waits for a restart is not reported as failed.
        bool installed = exitCode is SuccessCodes.Success or SuccessCodes.SuccessRebootInitiated or SuccessCodes.SuccessRebootRequired;
        logger.Log(installed ? LogLevel.Information : LogLevel.Error, "msiexec ended with {ExitCode} for {Installable}", exitCode, installable);
        return installed;
    }
}
