/*
 * Requests a graceful host shutdown from two sources: the Windows session-ending notification and
 * a machine-wide named event that another process can set. StartAsync subscribes to SessionEnding
 * and, if the constructor managed to create the event, starts a background thread blocked on
 * either that event or stopWaiting. StopAsync and Dispose unsubscribe and set stopWaiting so the
 * thread exits without stopping the app, and Dispose also releases both handles.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CallControl.CallControlApp.Win;

internal sealed class WindowsShutdownSignalService : IHostedService, IDisposable
{
    internal const string ShutdownEventName = @"Global\RenvaBex.ShutdownRequested";

    private static readonly TimeSpan ShutdownWaitTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger<WindowsShutdownSignalService> logger;
    private readonly IHostApplicationLifetime appLifetime;
    /// <summary>
    /// Kept in a field so the same delegate instance can be removed from the static SessionEnding
    /// event in StopAsync and Dispose.
    /// </summary>
    private readonly SessionEndingEventHandler onSessionEnding;
    private readonly EventWaitHandle? shutdownEvent;
    private readonly ManualResetEvent stopWaiting = new(false);
    private Thread? waitThread;
    private int disposed;

    public WindowsShutdownSignalService(
        ILogger<WindowsShutdownSignalService> logger,
        IHostApplicationLifetime appLifetime)
    {
        this.logger = logger;
        this.appLifetime = appLifetime;
        this.onSessionEnding = (_, e) =>
        {
            this.logger.LogInformation("Windows session ending ({Reason}). Requesting graceful application stop.", e.Reason);
            this.appLifetime.StopApplication();

            // Blocks the SessionEnding callback for up to five seconds so the host can finish
            // stopping before the session ends; a timeout is only logged.
            bool stopped = this.appLifetime.ApplicationStopped.WaitHandle.WaitOne(ShutdownWaitTimeout);
            this.logger.LogInformation("Graceful stop {Outcome} after session-ending signal.",
                stopped ? "completed" : $"did not complete within {ShutdownWaitTimeout}");
        };

        // Null when creation failed, in which case StartAsync starts no wait thread and only the
        // session-ending path remains.
        this.shutdownEvent = TryCreateShutdownEvent(logger);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        SystemEvents.SessionEnding += this.onSessionEnding;

        if (this.shutdownEvent is not null)
        {
            // A background thread, so one still waiting cannot keep the process alive.
            this.waitThread = new Thread(this.WaitForExternalShutdownSignal)
            {
                IsBackground = true,
                Name = "CallControlApp.ShutdownSignalWait"
            };
            this.waitThread.Start();
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        SystemEvents.SessionEnding -= this.onSessionEnding;
        this.stopWaiting.Set();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The exchange makes the cleanup run once even if Dispose is called repeatedly or from
        // several threads.
        if (Interlocked.Exchange(ref this.disposed, 1) == 1)
        {
            return;
        }

        SystemEvents.SessionEnding -= this.onSessionEnding;
        this.stopWaiting.Set();
        this.stopWaiting.Dispose();
        this.shutdownEvent?.Dispose();
        GC.SuppressFinalize(this);
    }

    private void WaitForExternalShutdownSignal()
    {
        WaitHandle[] handles = [this.shutdownEvent!, this.stopWaiting];
        // Index 0 is the shutdown event; index 1 means StopAsync or Dispose set stopWaiting, and
        // the thread returns without stopping the app. The thread serves a single signal and then
        // ends.
        int index = WaitHandle.WaitAny(handles);
        if (index == 0)
        {
            this.logger.LogInformation("External shutdown signal received on {EventName}. Requesting graceful application stop.", ShutdownEventName);
            this.appLifetime.StopApplication();
        }
    }

    private static EventWaitHandle? TryCreateShutdownEvent(ILogger logger)
    {
        try
        {
            // AuthenticatedUser (S-1-5-11): any interactive logged-in user may signal graceful shutdown.
            var authenticatedUserSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                authenticatedUserSid,
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));

            // Auto-reset and initially unsignaled, so one Set releases the waiting thread and the
            // event resets itself; the Global\ prefix places the name in the global kernel
            // namespace, where processes in other sessions can open it.
            return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, ShutdownEventName, out _, security);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create external shutdown signal event {EventName}. External graceful-quit requests will not be available.", ShutdownEventName);
            return null;
        }
    }
}
