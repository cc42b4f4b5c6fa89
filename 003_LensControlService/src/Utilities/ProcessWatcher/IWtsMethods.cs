/*
 * Declares thin wrappers over Windows session, token and process calls. It also defines
 * ProcResult, which pairs whether a process was spawned with its exit code.
 */
namespace LensControlService.Utilities.ProcessWatcher;

public interface IWtsMethods
{
    IntPtr CallWTSOpenServer(string serverName);

    void CallWTSCloseServer(IntPtr hServer);

    /// <summary>
    /// In Win32, the buffers from WTSEnumerateSessions and WTSQuerySessionInformation are released
    /// with WTSFreeMemory, so each such pointer goes to CallWTSFreeMemory once it has been read.
    /// </summary>
    int CallWTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount);

    void CallWTSFreeMemory(IntPtr pMemory);

    uint CallWTSGetActiveConsoleSessionId();

    bool CallWTSQuerySessionInformation(IntPtr hServer, int sessionId, WindowsNativeMethods.WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    uint CallWTSQueryUserToken(uint sessionId, ref IntPtr phToken);

    bool CallGetTokenInformation(IntPtr tokenHandle, WindowsNativeMethods.TOKEN_INFORMATION_CLASS tokenInformationClass, IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength);

    bool CallGetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

    uint CallWaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
}

/// <summary>
/// Returned by RunAsActiveSessionUserWithProcResult in IUserSessionHelper.
/// </summary>
public struct ProcResult
{
    public bool successfullySpawned;
    public uint exitCode;
}
