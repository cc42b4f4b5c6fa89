/*
 * Declares one wrapper for each Win32 call used to start a process under a user's token. Each
 * wrapper returns the Win32 success flag, and outputs come back through ref parameters.
 */
using System;

namespace LensControlService.Interfaces;

/// <summary>
/// The Win32 calls that start a program in the active user's session from the service.
/// </summary>
public interface IImpersonationImportedMethodsHelper
{
    /// <summary>
    /// Win32 requires a token of type TokenPrimary for CreateProcessAsUser, which is why the
    /// duplicate's type is passed in here.
    /// </summary>
    bool CallDuplicateTokenEx(IntPtr existingTokenHandle, uint desiredAccess, ref SECURITY_ATTRIBUTES threadAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref IntPtr duplicateTokenHandle);

    /// <summary>
    /// A block created here must be freed with CallDestroyEnvironmentBlock once the process has
    /// been created.
    /// </summary>
    bool CallCreateEnvironmentBlock(ref IntPtr environment, IntPtr token, bool inherit);

    bool CallDestroyEnvironmentBlock(IntPtr environment);

    bool CallCreateProcessAsUser(IntPtr token, string applicationName, string commandLine, ref SECURITY_ATTRIBUTES processAttributes,
        ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, ref PROCESS_INFORMATION processInformation);

    /// <summary>
    /// Win32 requires every handle returned by the other calls, including both handles in
    /// PROCESS_INFORMATION, to be closed once it is no longer needed.
    /// </summary>
    bool CallCloseHandle(IntPtr handle);
}
