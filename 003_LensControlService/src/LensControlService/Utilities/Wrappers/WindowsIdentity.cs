using System.Security.Principal;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

/// <inheritdoc cref="IWindowsIdentity"/>
public sealed class WindowsIdentity : IWindowsIdentity
{
    /// <inheritdoc/>
    public System.Security.Principal.WindowsIdentity GetCurrent()
    {
        // Each call returns a new disposable identity, which the caller owns.
        return System.Security.Principal.WindowsIdentity.GetCurrent();
    }

    /// <inheritdoc/>
    public string GetCurrentName
    {
        get
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }
    }
}
