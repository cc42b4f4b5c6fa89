/*
 * Each wrapper passes its arguments through unchanged and returns the native success flag. On
 * false, Marshal.GetLastWin32Error holds the reason, because every import sets SetLastError.
 */
using System;
using System.Runtime.InteropServices;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Impersonation;

/// <summary>
/// <see cref="IImpersonationImportedMethodsHelper"/> over advapi32, userenv and kernel32 (Windows only).
/// </summary>
public sealed class ImpersonationImportedMethodsHelper : IImpersonationImportedMethodsHelper
{
    public bool CallDuplicateTokenEx(IntPtr existingTokenHandle, uint desiredAccess, ref SECURITY_ATTRIBUTES threadAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref IntPtr duplicateTokenHandle)
    {
        // The enum values are cast to int because the import declares those parameters as int.
        return DuplicateTokenEx(existingTokenHandle, desiredAccess, ref threadAttributes, (int)impersonationLevel, (int)tokenType, ref duplicateTokenHandle);
    }

    /// <summary>
    /// A block made here must later go to CallDestroyEnvironmentBlock, which frees it.
    /// </summary>
    public bool CallCreateEnvironmentBlock(ref IntPtr environment, IntPtr token, bool inherit)
    {
        return CreateEnvironmentBlock(ref environment, token, inherit);
    }

    public bool CallDestroyEnvironmentBlock(IntPtr environment)
    {
        return DestroyEnvironmentBlock(environment);
    }

    public bool CallCreateProcessAsUser(IntPtr token, string applicationName, string commandLine, ref SECURITY_ATTRIBUTES processAttributes,
        ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, ref PROCESS_INFORMATION processInformation)
    {
        // The native call fills processInformation through out. The wrapper's ref parameter lets
        // the caller see the process and thread handles and ids, and those handles must be closed
        // with CallCloseHandle.
        return CreateProcessAsUser(token, applicationName, commandLine, ref processAttributes, ref threadAttributes, inheritHandles,
            creationFlags, environment, currentDirectory, ref startupInfo, out processInformation);
    }

    public bool CallCloseHandle(IntPtr handle)
    {
        return CloseHandle(handle);
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingTokenHandle, uint desiredAccess, ref SECURITY_ATTRIBUTES threadAttributes,
        int impersonationLevel, int tokenType, ref IntPtr duplicateTokenHandle);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(ref IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// CreateProcessAsUserW is bound by name with Unicode marshalling, so the strings pass as
    /// UTF-16.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, ref SECURITY_ATTRIBUTES processAttributes,
        ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    /// <summary>
    /// Closes the token, process and thread handles obtained from the calls above.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
