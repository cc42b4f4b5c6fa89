using System.Management;
using System.Runtime.Versioning;
using LensControlService.Interfaces;
using LensControlService.Utilities.Wrappers.EventWatcher;

namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// WMI event subscriptions in the root\default namespace (where the registry change events are), wrapped.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WrappedManagementEventWatcherFactory : IManagementEventWatcherFactory
{
    public IManagementEventWatcher CreateManagementEventWatcher(string query) =>
        new ManagementEventWatcherWrapper(new ManagementEventWatcher(new ManagementScope(@"root\default"), new WqlEventQuery(query)));
}
