/*
 * Contract for a session source that must be started, then raises four notifications until it is
 * shut down.
 */
namespace SessionEventMonitor.Interfaces;

public interface ISessionWindow
{
    event EventHandler SessionLogin;
    event EventHandler SessionLogout;
    event EventHandler SessionLock;
    event EventHandler SessionUnlock;
    void StartWindow();
    void ShutdownWindow();
}
