using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using LensControlService.SessionEventMonitor.Interfaces;

namespace LensControlService.SessionEventMonitor;
/// <summary>
/// Translates SessionSwitchReason values into four typed events. It subscribes in the constructor
/// and unsubscribes in Dispose, so the instance must be disposed to stop receiving switches.
/// </summary>
public sealed class SessionEventWatcher : ISessionEventWatcher, IDisposable
{
    /// <summary>
    /// Starting with an empty handler keeps each event non-null before any subscriber attaches.
    /// </summary>
    public event EventHandler SessionLogin = (sender, args) => { };
    public event EventHandler SessionLogout = (sender, args) => { };
    public event EventHandler SessionLock = (sender, args) => { };
    public event EventHandler SessionUnlock = (sender, args) => { };

    private readonly ILogger<SessionEventWatcher> logger;
    private readonly ISessionEvents sessionEvents;

    public SessionEventWatcher(ILogger<SessionEventWatcher> logger, ISessionEvents sessionEvents)
    {
        this.logger = logger;
        this.sessionEvents = sessionEvents;
        this.sessionEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    /// <summary>
    /// Handle the session switch events coming from the OS.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event metadata describing why the session state changed.</param>
    /// <remarks>
    /// This method forwards login, logout, lock, and unlock notifications to the corresponding
    /// public events so that downstream services can react accordingly.
    /// </remarks>
    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLogon:
                this.logger.LogInformation("User logged in event received.");
                this.SessionLogin?.Invoke(sender, e);
                break;
            case SessionSwitchReason.SessionLogoff:
                this.logger.LogInformation("User logged out event received.");
                this.SessionLogout?.Invoke(sender, e);
                break;
            case SessionSwitchReason.SessionLock:
                this.logger.LogInformation("Session locked event received.");
                this.SessionLock?.Invoke(sender, e);
                break;
            case SessionSwitchReason.SessionUnlock:
                this.logger.LogInformation("Session unlocked event received.");
                this.SessionUnlock?.Invoke(sender, e);
                break;
            // Any other reason is only logged, and no public event fires.
            default:
                this.logger.LogInformation("Unhandled session change detected: {EReason}", e.Reason);
                break;
        }
    }

    /// <summary>
    /// Clean up event subscriptions.
    /// </summary>
    public void Dispose()
    {
        // Detaches from the singleton source. Otherwise the source keeps this watcher alive and
        // keeps invoking it.
        this.sessionEvents.SessionSwitch -= this.SystemEvents_SessionSwitch;
        GC.SuppressFinalize(this);
    }
}
