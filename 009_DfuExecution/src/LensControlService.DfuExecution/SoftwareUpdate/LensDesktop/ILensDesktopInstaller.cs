/*
 * Contract that installs an installable with a PostInstallConfig, returning a bool, and can be
 * cancelled.
 */
namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

public interface ILensDesktopInstaller
{
    Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken cancellationToken);
}
