/*
 * Calls macOS CoreFoundation directly. GetAppInstallDate finds the running application's bundle,
 * converts the bundle URL to a file path and returns that directory's creation time. The public
 * run-loop externs let other code run, wake and stop a thread's run loop and add sources to it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LensControlService;

/// <summary>
/// macOS CoreFoundation: the application bundle's install date, and the run-loop calls that the power event watcher
/// makes.
/// </summary>
public sealed class MacOSCoreFoundationInterop : IMacOSCoreFoundationInterop
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    public DateTime GetAppInstallDate()
    {
        // CFBundleGetMainBundle follows CoreFoundation's Get rule and is not released here, while
        // the URL follows the Copy rule and is owned here, so the finally block releases it
        // exactly once.
        nint url = CFBundleCopyBundleURL(CFBundleGetMainBundle());
        if (url == nint.Zero)
        {
            throw new InvalidOperationException("The main bundle has no URL");
        }

        try
        {
            // On success the call writes a NUL-terminated UTF-8 path into this 4096-byte buffer
            // and returns false if the path does not fit.
            var path = new byte[4096];
            if (!CFURLGetFileSystemRepresentation(url, true, path, path.Length))
            {
                throw new InvalidOperationException("The main bundle's URL has no file system path");
            }

            // The first zero byte marks the end of the path, so only the bytes before it are
            // decoded. The result is the creation time of the bundle directory, in local time.
            return Directory.GetCreationTime(Encoding.UTF8.GetString(path, 0, Array.IndexOf(path, (byte)0)));
        }
        finally
        {
            CFRelease(url);
        }
    }

    /// <summary>
    /// CFRunLoopGetCurrent returns the calling thread's run loop without ownership. CFRunLoopRun
    /// blocks that thread until CFRunLoopStop is called for the same loop, and another thread
    /// usually follows that call with CFRunLoopWakeUp.
    /// </summary>
    [DllImport(CoreFoundation)]
    public static extern nint CFRunLoopGetCurrent();

    [DllImport(CoreFoundation)]
    public static extern void CFRunLoopRun();

    [DllImport(CoreFoundation)]
    public static extern void CFRunLoopStop(nint runLoop);

    [DllImport(CoreFoundation)]
    public static extern void CFRunLoopWakeUp(nint runLoop);

    [DllImport(CoreFoundation)]
    public static extern void CFRunLoopAddSource(nint runLoop, nint source, nint mode);

    [DllImport(CoreFoundation)]
    public static extern nint CFStringCreateWithCString(nint allocator, string value, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern nint CFBundleGetMainBundle();

    [DllImport(CoreFoundation)]
    private static extern nint CFBundleCopyBundleURL(nint bundle);

    [DllImport(CoreFoundation)]
    private static extern bool CFURLGetFileSystemRepresentation(nint url, bool resolveAgainstBase, byte[] buffer, nint maxBufLen);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);
}
