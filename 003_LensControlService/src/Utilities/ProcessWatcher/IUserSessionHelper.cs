/*
 * Declares lookups of the active user session and its user, plus an administrator check. It also
 * launches a program as that session's user, returning either a bool with an out process id or a
 * ProcResult.
 */
namespace LensControlService.Utilities.ProcessWatcher;

public interface IUserSessionHelper
{
    int? GetActiveSessionId();
    string GetActiveUsername(out int sessionId, bool ignoreRemoteDesktop = true);
    bool IsUserAnAdministrator(string username);
    bool IsActiveSessionAdmin(out int sessionId, out string userName);
    bool RunAsActiveSessionUser(string appPath, string args, string processName, out int processId, int? activeSessionId = null, uint? timeInSecondsToWaitFor = null);
    ProcResult RunAsActiveSessionUserWithProcResult(string appPath, string args, string processName, out int processId, int? activeSessionId = null, uint? timeInSecondsToWaitFor = null, bool waitForProcResult = false);
}
