/*
 * Sits between the bus library and its subscribers, deciding who handles each attach or detach
 * notification. The constructor subscribes to the library's Attached and Detached events.
 * Subscribers whose delegate targets an IDevice are kept in lock-guarded lists, and any other
 * subscriber fills a single repository slot per event. When a notification arrives, device
 * handlers are asked in subscription order until one returns true. The repository handler only
 * sees notifications that no device claimed. Enumerated is passed straight through to the library.
 */
namespace LensControlService.Devices.Device;

using DeviceLibraries;

internal sealed class DeviceEnumerationRouter : IDeviceEnumeration
{
    private readonly IDeviceEnumeration valnenexBusLibrary;
    /// <summary>
    /// One slot per event; it receives only notifications that no device handler claimed.
    /// </summary>
    private Func<DeviceNotificationData, bool>? repositoryAttachedHandler;
    private Func<DeviceNotificationData, bool>? repositoryDetachedHandler;

    public event Action<IEnumerable<DeviceNotificationData>>? Enumerated
    {
        // Enumerated is not routed, so subscribers attach directly to the bus library's event.
        add => this.valnenexBusLibrary.Enumerated += value;
        remove => this.valnenexBusLibrary.Enumerated -= value;
    }
    
    public event Func<DeviceNotificationData, bool>? Attached
    {
        add
        {
            if (value is null)
            {
                return;
            }

            // Target is the object the delegate's method is bound to. A handler bound to an
            // IDevice joins the list. Anything else, including a static method whose Target is
            // null, takes the single repository slot and replaces any earlier handler there.
            if (value.Target is IDevice)
            {
                this.attachedHandlersLock.EnterWriteLock();
                try
                {
                    this.deviceAttachedHandlers.Add(value);
                }
                finally
                {
                    this.attachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                this.repositoryAttachedHandler = value;
            }
        }
        remove
        {
            if (value is null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                this.attachedHandlersLock.EnterWriteLock();
                try
                {
                    this.deviceAttachedHandlers.Remove(value);
                }
                finally
                {
                    this.attachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                // Clears the slot whatever delegate is passed, even one that differs from the
                // stored handler.
                this.repositoryAttachedHandler = null;
            }
        }
    }

    public event Func<DeviceNotificationData, bool>? Detached
    {
        add
        {
            if (value is null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                this.detachedHandlersLock.EnterWriteLock();
                try
                {
                    this.deviceDetachedHandlers.Add(value);
                }
                finally
                {
                    this.detachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                this.repositoryDetachedHandler = value;
            }
        }
        remove
        {
            if (value is null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                this.detachedHandlersLock.EnterWriteLock();
                try
                {
                    this.deviceDetachedHandlers.Remove(value);
                }
                finally
                {
                    this.detachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                this.repositoryDetachedHandler = null;
            }
        }
    }

    /// <summary>
    /// Written only under the matching write lock in the event accessors and read under the read
    /// lock in OnEvent.
    /// </summary>
    private readonly List<Func<DeviceNotificationData, bool>> deviceAttachedHandlers = [];
    private readonly ReaderWriterLockSlim attachedHandlersLock = new();
    private readonly List<Func<DeviceNotificationData, bool>> deviceDetachedHandlers = [];
    private readonly ReaderWriterLockSlim detachedHandlersLock = new();

    public DeviceEnumerationRouter(IDeviceEnumeration valnenexBusLibrary)
    {
        this.valnenexBusLibrary = valnenexBusLibrary;
        // From here on, every library notification passes through OnEvent.
        this.valnenexBusLibrary.Attached += this.OnAttached;
        this.valnenexBusLibrary.Detached += this.OnDetached;
    }

    /// <summary>
    /// Unsubscribes from the library before disposing the locks that the accessors and OnEvent use.
    /// </summary>
    public void Dispose()
    {
        this.valnenexBusLibrary.Attached -= this.OnAttached;
        this.valnenexBusLibrary.Detached -= this.OnDetached;
        this.attachedHandlersLock.Dispose();
        this.detachedHandlersLock.Dispose();
    }

    /// <summary>
    /// The repository field is read when each notification arrives, so a handler set after
    /// construction is still used.
    /// </summary>
    private bool OnAttached(DeviceNotificationData eventData) => 
        this.OnEvent(this.deviceAttachedHandlers, this.attachedHandlersLock, this.repositoryAttachedHandler, eventData);

    private bool OnDetached(DeviceNotificationData eventData) =>
        this.OnEvent(this.deviceDetachedHandlers, this.detachedHandlersLock, this.repositoryDetachedHandler, eventData);

    private bool OnEvent(List<Func<DeviceNotificationData, bool>> devicesHandlers, ReaderWriterLockSlim handlersLock,
        Func<DeviceNotificationData, bool>? repositoryHandler, DeviceNotificationData eventData)
    {
        Func<DeviceNotificationData, bool>[] handlers;
        
        handlersLock.EnterReadLock();
        try
        {
            // The handlers run on a copy taken under the lock. Handlers can then subscribe or
            // unsubscribe during the loop without changing the list being enumerated, and the lock
            // is not held while they run.
            handlers = devicesHandlers.ToArray();
        }
        finally
        {
            handlersLock.ExitReadLock();
        }
        
        // For handlers A and B, if A returns false and B returns true, the result is true, and the
        // repository handler is never called.
        foreach (var handler in handlers)
        {
            if (handler.Invoke(eventData))
            {
                return true;
            }
        }

        // With no device claiming the notification, the repository handler decides the result;
        // with no repository handler, the result is false.
        return repositoryHandler?.Invoke(eventData) ?? false;
    }
}
