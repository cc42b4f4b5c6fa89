/*
 * Factory that supplies IAppMonitor instances through a single create method.
 */
namespace LensControlService.Utilities.ProcessWatcher;

public interface IAppMonitorFactory
{
    IAppMonitor CreateAppMonitor();
}
