/*
 * Platform-neutral sleep, resume and power status notifications, consumed by the background
 * service.
 */
namespace LensControlService.SystemEventMonitor;
public interface IPowerEventWatcher
{
    event EventHandler SystemSleeping;
    event EventHandler SystemResuming;
    event EventHandler PowerStatusChanged;
}
