/*
 * Bridges IPowerEventWatcher to the event bus. The constructor attaches handlers to the three
 * watcher events, and each handler publishes a matching message through the base class
 * subscription. Sleep maps to MachineIsAboutToGoToSleep, resume to MachineHasResumedFromSleep and
 * a power status change to SystemPowerStatusChanged.
 */
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemEventMonitor;

public sealed class SystemEventsBackgroundService : EventProducingBackgroundService
{
    private bool isDisposed;
    private readonly IPowerEventWatcher powerEventWatcher;
    private const string ServiceName = nameof(SystemEventsBackgroundService);


    public SystemEventsBackgroundService(
        ILogger<SystemEventsBackgroundService> logger,
        IPowerEventWatcher powerEventWatcher,
        IBus eventBus)
        : base(logger, ServiceName, eventBus)
    {
        this.powerEventWatcher = powerEventWatcher;
        this.powerEventWatcher.SystemSleeping += HandleSystemSleeping;
        this.powerEventWatcher.SystemResuming += HandleSystemResuming;
        this.powerEventWatcher.PowerStatusChanged += HandlePowerStatusChanged;
    }

    private void HandleSystemResuming(object? sender, EventArgs e)
    {
        HandleResumeEvent();
    }

    private void HandleSystemSleeping(object? sender, EventArgs e)
    {
        HandleSleepEvent();
    }

    private void HandlePowerStatusChanged(object? sender, EventArgs e)
    {
        subscription.Publish(new SystemPowerStatusChanged());
    }

    /// <summary>
    /// Runs synchronously on the thread that raised the watcher's event, so publishing happens
    /// inside that event.
    /// </summary>
    private void HandleSleepEvent()
    {
        subscription.Publish(new MachineIsAboutToGoToSleep());
        logger.LogInformation("System is going to sleep");
    }

    private void HandleResumeEvent()
    {
        subscription.Publish(new MachineHasResumedFromSleep());
        logger.LogInformation("System is resuming");
    }

    /// <summary>
    /// isDisposed is set before detaching, so a repeated call skips the detach. base.Dispose runs
    /// on every call and is left to guard itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                powerEventWatcher.SystemSleeping -= HandleSystemSleeping;
                powerEventWatcher.SystemResuming -= HandleSystemResuming;
                powerEventWatcher.PowerStatusChanged -= HandlePowerStatusChanged;
            }
        }
        base.Dispose(disposing);
    }
}
