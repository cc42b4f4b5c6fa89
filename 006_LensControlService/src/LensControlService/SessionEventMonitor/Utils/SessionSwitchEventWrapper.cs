/*
 * Relays the static SystemEvents.SessionSwitch event through an instance event, so consumers
 * depend on ISessionEvents instead of the static class.
 */
using LensControlService.SessionEventMonitor.Interfaces;
using Microsoft.Win32;

namespace LensControlService.SessionEventMonitor.Utils;
internal sealed class SessionSwitchEventWrapper : ISessionEvents
{
    public event SessionSwitchEventHandler SessionSwitch;

    public SessionSwitchEventWrapper()
    {
        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        this.SessionSwitch?.Invoke(sender, e);
    }
}
