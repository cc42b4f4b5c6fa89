// Stand-in for the sleep, resume and power-status notifications that the service receives from Windows
// (SystemEvents.PowerModeChanged) and macOS (IOKit) through IPowerEventWatcher, for running the service on Linux:
// this host delivers none to the service, so none is raised.
using LensControlService.SystemEventMonitor;

namespace LinuxHost;

public sealed class LinuxPowerEventWatcher : IPowerEventWatcher
{
    public event EventHandler SystemSleeping { add { } remove { } }

    public event EventHandler SystemResuming { add { } remove { } }

    public event EventHandler PowerStatusChanged { add { } remove { } }
}
