namespace LensControlService.DfuExecution;

/// <summary>
/// What an installer is to do once Lens Desktop is installed; the installers need nothing more yet.
/// </summary>
public sealed record PostInstallConfig;
