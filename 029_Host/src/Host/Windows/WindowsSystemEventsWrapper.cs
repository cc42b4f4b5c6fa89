using Microsoft.Win32;
using LensControlService.SystemEventMonitor;

/// <summary>
/// Windows-specific implementation of <see cref="ISystemEvents"/> that wraps the static SystemEvents
/// class. This provides a testable facade over <see cref="SystemEvents.PowerModeChanged"/> events.
/// </summary>
public sealed class WindowsSystemEventsWrapper : ISystemEvents
{
    public event PowerModeChangedEventHandler? PowerModeChanged;

    public WindowsSystemEventsWrapper()
    {
        // SystemEvents is static, so it keeps a reference to this instance for as long as this
        // subscription stays.
        SystemEvents.PowerModeChanged += HandlePowerModeChanged;
    }

    private void HandlePowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Passes the original sender and arguments on unchanged.
        PowerModeChanged?.Invoke(sender, e);
    }

    // Unsubscribe from the static event when this wrapper is finalized
    ~WindowsSystemEventsWrapper()
    {
        SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
    }
}
