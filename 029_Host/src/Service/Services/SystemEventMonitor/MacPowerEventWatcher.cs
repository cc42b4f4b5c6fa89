/*
 * Receives macOS sleep and wake notifications through IOKit and raises them as SystemSleeping and
 * SystemResuming. The constructor starts a background thread that registers for system power,
 * attaches the notification port to that thread's run loop, then blocks in the loop, where
 * PowerMessageCallback is invoked. The native handles are fields shared by that thread, the
 * callback and Dispose. runLoopReady tells Dispose when setup has finished, whether it succeeded
 * or not. Dispose stops the loop, waits briefly for the thread and releases the handles.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemEventMonitor;

public sealed class MacPowerEventWatcher : IPowerEventWatcher, IDisposable
{
    private const uint KIoMessageSystemWillSleep = 0xE0000280;
    private const uint KIoMessageSystemHasPoweredOn = 0xE0000300;

    private readonly ILogger<MacPowerEventWatcher> logger;
    /// <summary>
    /// Kept in a field so the delegate handed to native registration stays referenced for as long
    /// as the watcher lives.
    /// </summary>
    private readonly MacOSIOKitInterop.IOServiceInterestCallback powerCallback;
    private readonly Thread runLoopThread;
    private readonly ManualResetEventSlim runLoopReady = new(false);
    private readonly bool runLoopStarted;

    private nint notificationPort = nint.Zero;
    private nint notifier = nint.Zero;
    private nint rootPort = nint.Zero;
    private nint runLoop = nint.Zero;
    private int disposed;

    public event EventHandler PowerStatusChanged = (_, __) => { };

    public MacPowerEventWatcher(ILogger<MacPowerEventWatcher> logger) : this(logger, startRunLoop: true)
    {
    }

    /// <summary>
    /// With startRunLoop false, no thread runs and the ready signal is set at once.
    /// PowerMessageCallback can then be driven directly, and Dispose does not wait.
    /// </summary>
    internal MacPowerEventWatcher(ILogger<MacPowerEventWatcher> logger, bool startRunLoop)
    {
        this.logger = logger;
        powerCallback = PowerMessageCallback;
        runLoopThread = new Thread(StartRunLoop)
        {
            IsBackground = true,
            Name = nameof(MacPowerEventWatcher)
        };

        runLoopStarted = startRunLoop;
        if (startRunLoop)
        {
            runLoopThread.Start();
        }
        else
        {
            runLoopReady.Set();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // Only the first call gets past this exchange, even across threads.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        if (!disposing)
        {
            return;
        }

        logger.LogInformation("Disposing MacPowerEventWatcher and cleaning up resources.");

        // Waits up to five seconds for setup so that runLoop is assigned before it is stopped.
        // Every setup path sets this signal.
        runLoopReady.Wait(TimeSpan.FromSeconds(5));
        runLoopReady.Dispose();

        if (runLoop != nint.Zero)
        {
            // Stop ends CFRunLoopRun on the worker thread, and WakeUp makes an idle loop notice
            // the stop.
            MacOSCoreFoundationInterop.CFRunLoopStop(runLoop);
            MacOSCoreFoundationInterop.CFRunLoopWakeUp(runLoop);
        }

        // A thread that was never started is not joined.
        if (runLoopStarted && !runLoopThread.Join(TimeSpan.FromSeconds(1)))
        {
            logger.LogWarning("Timed out waiting for macOS power event run loop to stop.");
        }

        ReleaseNativeResources();
    }

    public event EventHandler SystemSleeping;
    public event EventHandler SystemResuming;

    private void StartRunLoop()
    {
        try
        {
            runLoop = MacOSCoreFoundationInterop.CFRunLoopGetCurrent();

            rootPort = MacOSIOKitInterop.IORegisterForSystemPower(
                nint.Zero,
                out notificationPort,
                powerCallback,
                out notifier);

            // Any zero handle means registration failed. Whatever was obtained is released, and
            // the ready signal is set so Dispose does not wait out its full timeout.
            if (rootPort == nint.Zero || notificationPort == nint.Zero || notifier == nint.Zero)
            {
                logger.LogError(
                    "Failed to register for system power notifications. RootPort: {RootPort}, NotificationPort: {NotificationPort}, Notifier: {Notifier}",
                    rootPort,
                    notificationPort,
                    notifier);
                ReleaseNativeResources();
                runLoopReady.Set();
                return;
            }

            var runLoopSource = MacOSIOKitInterop.IONotificationPortGetRunLoopSource(notificationPort);
            if (runLoopSource == nint.Zero)
            {
                logger.LogError("Failed to acquire macOS power notification run loop source.");
                ReleaseNativeResources();
                runLoopReady.Set();
                return;
            }

            var modeName = MacOSCoreFoundationInterop.CFStringCreateWithCString(
                nint.Zero,
                "kCFRunLoopDefaultMode",
                1536);

            MacOSCoreFoundationInterop.CFRunLoopAddSource(runLoop, runLoopSource, modeName);
            logger.LogInformation("Successfully registered for system power notifications.");
            runLoopReady.Set();

            // Blocks until CFRunLoopStop is called from Dispose. The finally block then releases
            // the handles on this thread.
            MacOSCoreFoundationInterop.CFRunLoopRun();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "macOS power notification loop terminated unexpectedly.");
            runLoopReady.Set();
        }
        finally
        {
            ReleaseNativeResources();
        }
    }

    private void ReleaseNativeResources()
    {
        // Each handle is zeroed after release, so a second call from Dispose or the finally block
        // skips it.
        if (notifier != nint.Zero)
        {
            MacOSIOKitInterop.IODeregisterForSystemPower(ref notifier);
            notifier = nint.Zero;
        }

        if (notificationPort != nint.Zero)
        {
            MacOSIOKitInterop.IONotificationPortDestroy(notificationPort);
            notificationPort = nint.Zero;
        }

        if (rootPort != nint.Zero)
        {
            MacOSIOKitInterop.IOServiceClose(rootPort);
            rootPort = nint.Zero;
        }

        runLoop = nint.Zero;
    }

    internal void PowerMessageCallback(nint context, nint service, uint messageType, nint messageArgument)
    {
        switch (messageType)
        {
            // SystemSleeping subscribers run before the sleep is allowed, because
            // IOAllowPowerChange is called only after the invoke returns.
            case KIoMessageSystemWillSleep:
                SystemSleeping?.Invoke(this, EventArgs.Empty);
                MacOSIOKitInterop.IOAllowPowerChange(rootPort, messageArgument);
                break;
            case KIoMessageSystemHasPoweredOn:
                SystemResuming?.Invoke(this, EventArgs.Empty);
                break;
            default:
                logger.LogDebug("Received unhandled macOS power message type: {MessageType}", messageType);
                break;
        }
    }
}
