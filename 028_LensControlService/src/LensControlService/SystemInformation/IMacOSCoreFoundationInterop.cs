namespace LensControlService;

/// <summary>
/// What the service asks macOS's CoreFoundation about the application.
/// </summary>
public interface IMacOSCoreFoundationInterop
{
    /// <summary>When the application's bundle was installed (created), in local time.</summary>
    DateTime GetAppInstallDate();
}
