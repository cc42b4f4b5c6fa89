/*
 * Starts apps, finds a process id by file name and terminates a process by id.
 */
namespace LensControlService.Utilities.ProcessWatcher;

public interface IAppLauncher
{
    bool Terminate(int processId);

    int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false);

    int GetProcessId(string fileName);
}
