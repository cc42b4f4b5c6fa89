namespace LensControlService.Interfaces;

/// <summary>
/// The Windows account that the service runs as.
/// </summary>
public interface IWindowsIdentity
{
    System.Security.Principal.WindowsIdentity GetCurrent();
    string GetCurrentName { get; }
}
