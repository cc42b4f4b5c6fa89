/*
 * Exposes a single session-switch event so that the system source can be substituted.
 */
using Microsoft.Win32;

namespace LensControlService.SessionEventMonitor.Interfaces;

public interface ISessionEvents
{
    event SessionSwitchEventHandler SessionSwitch;
}
