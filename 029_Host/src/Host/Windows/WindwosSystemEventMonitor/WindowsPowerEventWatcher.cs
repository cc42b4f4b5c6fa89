/*
 * Listens to PowerModeChanged on an injected ISystemEvents and translates each mode into one of
 * three argument-free events, logging every notification. The handler is attached in the
 * constructor and detached by the first Dispose call.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LensControlService.SystemEventMonitor
{
    public sealed class WindowsPowerEventWatcher : IPowerEventWatcher, IDisposable
    {
        readonly ILogger<WindowsPowerEventWatcher> logger;
        bool disposed = false;
        private readonly ISystemEvents systemEvents;

        public event EventHandler SystemSleeping;
        public event EventHandler SystemResuming;
        public event EventHandler PowerStatusChanged;

        public WindowsPowerEventWatcher(ILogger<WindowsPowerEventWatcher> logger, ISystemEvents systemEvents)
        {
            this.logger = logger;
            this.systemEvents = systemEvents;
            systemEvents.PowerModeChanged += HandlePowerModeChangedEvent;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag guards the detach, so repeated calls are harmless. A false disposing
        /// skips the detach but still marks the instance disposed.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    systemEvents.PowerModeChanged -= HandlePowerModeChangedEvent;
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Runs on whichever thread ISystemEvents raises on, and subscribers run synchronously on
        /// that same thread.
        /// </summary>
        private void HandlePowerModeChangedEvent(object? sender, PowerModeChangedEventArgs e)
        {
            logger.LogInformation("Power mode changed event received for mode: {Mode}", e.Mode);

            // Any mode other than these three is only logged and raises nothing. Each event is
            // skipped when it has no subscribers.
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    logger.LogInformation("System is entering sleep.");
                    SystemSleeping?.Invoke(this, EventArgs.Empty);
                    break;
                case PowerModes.Resume:
                    logger.LogInformation("System is resuming from sleep.");
                    SystemResuming?.Invoke(this, EventArgs.Empty);
                    break;
                case PowerModes.StatusChange:
                    logger.LogInformation("Power status change detected.");
                    PowerStatusChanged?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    logger.LogInformation("Unhandled power mode: {Mode}", e.Mode);
                    break;
            }
        }
    }
}
