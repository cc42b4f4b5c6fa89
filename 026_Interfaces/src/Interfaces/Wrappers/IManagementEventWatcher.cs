using System;

namespace LensControlService.Interfaces;

/// <summary>
/// A WMI event subscription.
/// </summary>
public interface IManagementEventWatcher : IDisposable
{
    event EventHandler<ManagementEventArgs>? EventArrived;
    void Start();
    void Stop();
}
