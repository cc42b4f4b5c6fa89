/*
 * Hosted service that bridges the hidden-window session source to the event bus. The constructor
 * subscribes four handlers to the ISessionWindow events, and InitializeAsync then starts the
 * window thread. Each handler publishes a SessionEvent of the matching type through the inherited
 * subscription. Shutdown destroys the window, and Dispose detaches the handlers so the singleton
 * window no longer references this service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;
using LensControlService.SessionEventMonitor.Interfaces;
using LensControlService.Events;
using SessionEventMonitor.Interfaces;

namespace LensControlService.SessionEventMonitor;
public sealed class SessionEventsBackgroundService : EventProducingBackgroundService
{
    private bool isDisposed = false;

    private readonly IBus eventBus;
    private readonly ISessionWindow sessionEventWatcher;

    public SessionEventsBackgroundService(
        ILogger<SessionEventsBackgroundService> logger, 
        IBus eventBus, 
        ISessionWindow sessionEventWatcher) : 
        base(logger, nameof(SessionEventsBackgroundService), eventBus)
    {
        this.eventBus = eventBus;
        this.sessionEventWatcher = sessionEventWatcher;
        // Subscribing before InitializeAsync starts the window means this service is already
        // listening when the first notification can arrive.
        this.sessionEventWatcher.SessionLock += this.SessionEventWatcher_SessionLock;
        this.sessionEventWatcher.SessionLogout += this.SessionEventWatcher_SessionLogout;
        this.sessionEventWatcher.SessionLogin += this.SessionEventWatcher_SessionLogin;
        this.sessionEventWatcher.SessionUnlock += this.SessionEventWatcher_SessionUnlock;
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        this.logger.LogInformation("🚀 Starting Session Monitor Service...");
        // StartWindow only launches the window thread and returns, so initialization continues
        // without waiting for the window to exist.
        sessionEventWatcher.StartWindow();

        return base.InitializeAsync(gracefulShutdownToken);
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        this.logger.LogInformation("Stopping Session Monitor Service...");
        // Only the window is torn down here; the handlers stay attached until Dispose.
        this.sessionEventWatcher.ShutdownWindow();
    }

    /// <summary>
    /// The four handlers run on the window's message-loop thread, because SessionWindow raises its
    /// events from its window procedure. Each handler ignores sender and args and publishes a new
    /// SessionEvent.
    /// </summary>
    private void SessionEventWatcher_SessionUnlock(object sender, EventArgs e)
    {
        this.subscription.Publish(new SessionEvent
        {
            SessionEventType = SessionEventType.Unlocked
        });
    }

    private void SessionEventWatcher_SessionLogin(object sender, EventArgs e)
    {
        this.subscription.Publish(new SessionEvent
        {
            SessionEventType = SessionEventType.LoggedIn
        });
    }

    private void SessionEventWatcher_SessionLogout(object sender, EventArgs e)
    {
        this.subscription.Publish(new SessionEvent
        {
            SessionEventType = SessionEventType.LoggedOut
        });
    }

    private void SessionEventWatcher_SessionLock(object sender, EventArgs e)
    {
        this.subscription.Publish(new SessionEvent
        {
            SessionEventType = SessionEventType.Locked
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (!this.isDisposed)
        {
            // Set before unsubscribing, so a second call skips straight to the base class.
            this.isDisposed = true;
            if (disposing)
            {
                this.sessionEventWatcher.SessionLock -= this.SessionEventWatcher_SessionLock;
                this.sessionEventWatcher.SessionLogout -= this.SessionEventWatcher_SessionLogout;
                this.sessionEventWatcher.SessionLogin -= this.SessionEventWatcher_SessionLogin;
                this.sessionEventWatcher.SessionUnlock -= this.SessionEventWatcher_SessionUnlock;
            }
        }
        // Called on every invocation, including repeated ones, leaving the base class to apply its
        // own guard.
        base.Dispose(disposing);
    }
}
