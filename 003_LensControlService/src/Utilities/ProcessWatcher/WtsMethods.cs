/*
 * Implements IWtsMethods by forwarding each call unchanged to the matching extern in
 * WindowsNativeMethods, with the same arguments, ref and out parameters and return value. Code
 * that takes an IWtsMethods can therefore be given another implementation in place of the native
 * API.
 */
using System;

namespace LensControlService.Utilities.ProcessWatcher;

/// <summary>
/// <see cref="IWtsMethods"/> over the Windows terminal services API (Windows only).
/// </summary>
public sealed class WtsMethods : IWtsMethods
{
    public IntPtr CallWTSOpenServer(string serverName) => WindowsNativeMethods.WTSOpenServer(serverName);

    public void CallWTSCloseServer(IntPtr hServer) => WindowsNativeMethods.WTSCloseServer(hServer);

    /// <summary>
    /// Success is a nonzero return; the caller owns the returned buffer and must hand it to
    /// CallWTSFreeMemory.
    /// </summary>
    public int CallWTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount) =>
        WindowsNativeMethods.WTSEnumerateSessions(hServer, reserved, version, ref ppSessionInfo, ref pCount);

    public void CallWTSFreeMemory(IntPtr pMemory) => WindowsNativeMethods.WTSFreeMemory(pMemory);

    public uint CallWTSGetActiveConsoleSessionId() => WindowsNativeMethods.WTSGetActiveConsoleSessionId();

    public bool CallWTSQuerySessionInformation(IntPtr hServer, int sessionId, WindowsNativeMethods.WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned) =>
        WindowsNativeMethods.WTSQuerySessionInformation(hServer, sessionId, wtsInfoClass, out ppBuffer, out pBytesReturned);

    /// <summary>
    /// Nonzero means success, in which case phToken holds a handle the caller must release.
    /// </summary>
    public uint CallWTSQueryUserToken(uint sessionId, ref IntPtr phToken) => WindowsNativeMethods.WTSQueryUserToken(sessionId, ref phToken);

    public bool CallGetTokenInformation(IntPtr tokenHandle, WindowsNativeMethods.TOKEN_INFORMATION_CLASS tokenInformationClass, IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength) =>
        WindowsNativeMethods.GetTokenInformation(tokenHandle, tokenInformationClass, tokenInformation, tokenInformationLength, out returnLength);

    public bool CallGetExitCodeProcess(IntPtr hProcess, out uint lpExitCode) => WindowsNativeMethods.GetExitCodeProcess(hProcess, out lpExitCode);

    /// <summary>
    /// The return value is passed through as the raw wait result, not converted to a bool.
    /// </summary>
    public uint CallWaitForSingleObject(IntPtr hHandle, uint dwMilliseconds) => WindowsNativeMethods.WaitForSingleObject(hHandle, dwMilliseconds);
}
