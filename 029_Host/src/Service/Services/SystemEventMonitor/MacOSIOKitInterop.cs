/*
 * Declares the IOKit calls for registering and deregistering for system power notifications,
 * hooking the notification port into a run loop, acknowledging power changes and releasing the
 * port and connection afterwards.
 */
using System.Runtime.InteropServices;

namespace LensControlService.SystemEventMonitor;

/// <summary>
/// macOS IOKit's system power notifications, as the power event watcher uses them.
/// </summary>
public static class MacOSIOKitInterop
{
    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    /// <summary>
    /// The delegate must stay referenced for as long as it is registered, because the marshalled
    /// function pointer does not keep it alive.
    /// </summary>
    public delegate void IOServiceInterestCallback(nint refcon, nint service, uint messageType, nint messageArgument);

    [DllImport(IOKit)]
    public static extern nint IORegisterForSystemPower(nint refcon, out nint thePortRef, IOServiceInterestCallback callback, out nint notifier);

    [DllImport(IOKit)]
    public static extern int IODeregisterForSystemPower(ref nint notifier);

    [DllImport(IOKit)]
    public static extern nint IONotificationPortGetRunLoopSource(nint notifyPort);

    [DllImport(IOKit)]
    public static extern void IONotificationPortDestroy(nint notifyPort);

    [DllImport(IOKit)]
    public static extern int IOServiceClose(nint connect);

    /// <summary>
    /// Acknowledges a power notification; notificationId is the messageArgument the callback
    /// received.
    /// </summary>
    [DllImport(IOKit)]
    public static extern int IOAllowPowerChange(nint kernelPort, nint notificationId);
}
