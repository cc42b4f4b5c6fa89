/*
 * Relays WMI event notifications. The constructor hooks the watcher's EventArrived, and each
 * arriving event object is wrapped and re-raised through this class's own event. Start, Stop and
 * Dispose go straight to the wrapped watcher.
 */
using System;
using System.Management;
using ManagementEventArgs = LensControlService.Interfaces.ManagementEventArgs;
using System.Runtime.Versioning;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.EventWatcher;

/// <inheritdoc cref="IManagementEventWatcher" />
[SupportedOSPlatform("windows")]
public sealed class ManagementEventWatcherWrapper : IManagementEventWatcher
{
    /// <inheritdoc/>
    public event EventHandler<ManagementEventArgs>? EventArrived;

    private readonly ManagementEventWatcher watcher;

    /// <inheritdoc />
    public ManagementEventWatcherWrapper(ManagementEventWatcher watcher)
    {
        this.watcher = watcher;
        // Subscribed once for the wrapper's lifetime, so an event that arrives while no listener
        // is attached to EventArrived is dropped.
        this.watcher.EventArrived += OnEventArrived;
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        ManagementBaseObjectWrapper retVal = new(e.NewEvent);
        EventArrived?.Invoke(this, new ManagementEventArgs(retVal));
    }

    /// <inheritdoc />
    public void Start()
    {
        watcher.Start();
    }

    /// <inheritdoc />
    public void Stop()
    {
        watcher.Stop();
    }

    /// <inheritdoc/>
    public void Dispose() => watcher.Dispose();
}
