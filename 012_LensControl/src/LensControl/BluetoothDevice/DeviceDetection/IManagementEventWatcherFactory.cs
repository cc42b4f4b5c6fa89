namespace LensControlService.Interfaces;

/// <summary>
/// Makes WMI event subscriptions from their queries.
/// </summary>
public interface IManagementEventWatcherFactory
{
    IManagementEventWatcher CreateManagementEventWatcher(string query);
}
