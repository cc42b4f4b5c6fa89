/*
 * Declares the P/Invoke signatures and the Win32 enums and struct they use, for enumerating
 * terminal services sessions, reading session and token information, and waiting on or reading the
 * exit code of a process. Only WtsMethods calls these externs directly, so the rest of the code
 * reaches them through IWtsMethods. The enum members take their values from their position, so
 * their order must match the native enums.
 */
using System;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.ProcessWatcher;

/// <summary>
/// The wtsapi32, advapi32 and kernel32 functions and types that the user session helper calls through <see cref="IWtsMethods"/>.
/// </summary>
public static class WindowsNativeMethods
{
    /// <summary>
    /// Members count up from 0 in declaration order; inserting or reordering one changes the value
    /// passed to WTSQuerySessionInformation.
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
    }

    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit,
    }

    /// <summary>
    /// Starts at 1 rather than 0, so TokenSessionId is 12 and TokenElevation is 20.
    /// </summary>
    public enum TOKEN_INFORMATION_CLASS
    {
        TokenUser = 1,
        TokenGroups,
        TokenPrivileges,
        TokenOwner,
        TokenPrimaryGroup,
        TokenDefaultDacl,
        TokenSource,
        TokenType,
        TokenImpersonationLevel,
        TokenStatistics,
        TokenRestrictedSids,
        TokenSessionId,
        TokenGroupsAndPrivileges,
        TokenSessionReference,
        TokenSandBoxInert,
        TokenAuditPolicy,
        TokenOrigin,
        TokenElevationType,
        TokenLinkedToken,
        TokenElevation,
    }

    /// <summary>
    /// Sequential layout matches the native struct, so the buffer from WTSEnumerateSessions can be
    /// read as an array of these, one per session.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_SESSION_INFO
    {
        public int sessionId;
        /// <summary>
        /// The station name is marshalled as an ANSI string pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;
        public WTS_CONNECTSTATE_CLASS state;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern IntPtr WTSOpenServer(string serverName);

    [DllImport("wtsapi32.dll")]
    internal static extern void WTSCloseServer(IntPtr hServer);

    /// <summary>
    /// Returns nonzero on success; the array written to ppSessionInfo holds pCount entries and is
    /// released with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern int WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount);

    [DllImport("wtsapi32.dll")]
    internal static extern void WTSFreeMemory(IntPtr pMemory);

    /// <summary>
    /// Returns 0xFFFFFFFF when no session is attached to the console.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    /// <summary>
    /// Returns nonzero on success and writes the user's primary token to phToken.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern uint WTSQueryUserToken(uint sessionId, ref IntPtr phToken);

    /// <summary>
    /// Callers commonly pass a zero length first to learn the buffer size from returnLength.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass, IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

    /// <summary>
    /// Passing 0xFFFFFFFF as dwMilliseconds waits without a timeout; a return of 0 means the handle
    /// was signalled.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
}
