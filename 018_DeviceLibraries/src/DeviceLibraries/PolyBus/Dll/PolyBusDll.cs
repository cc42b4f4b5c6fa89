/*
 * Exposes the exported functions of the native PolyBus library as instance methods of IPolyBusDll.
 * Each public method forwards its arguments to a private extern declaration and returns the native
 * result code unchanged. The one exception is poly_bus_get_utf8, which turns the returned pointer
 * into a managed string. The context handle written by poly_initialize_context_ex2 is passed to
 * every other call and is released with poly_cleanup_context. A response handle obtained from
 * poly_bus_request is read with poly_bus_get_utf8 and then released with poly_bus_free.
 */
using System.Runtime.InteropServices;

namespace LensControlService.DeviceLibraries.PolyBus.Dll;

/// <summary>
/// Implementation of IPolyBusDll interface that wraps the actual PolyBus.dll P/Invoke methods.
/// This implementation handles the actual interop with the native PolyBus.dll library.
/// </summary>
sealed class PolyBusDll : IPolyBusDll
{
    /// <summary>
    /// This is a relative path, so the runtime's native library search must find PolyBus.dll inside
    /// a clockwork subfolder of a searched location; otherwise the first call throws
    /// DllNotFoundException.
    /// </summary>
    private const string LibraryName = "clockwork/PolyBus.dll";

    #region P/Invoke Declarations

    /// <summary>
    /// The caller owns jsBuffer and states its capacity in json_buffer_size. return_bytes is passed
    /// by reference so the native side can write a byte count back into the caller's variable.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_bus_get_devices")]
    private static extern PolyBusDllResult poly_bus_get_devices_(
        IntPtr apiNativeContext,
        byte[] jsBuffer,
        uint json_buffer_size,
        ref uint return_bytes,
        int Flags);

    /// <summary>
    /// The delegate is marshalled to a native function pointer only for the duration of this call.
    /// The caller must keep the delegate instance referenced for as long as it stays registered, or
    /// the garbage collector may reclaim it while native code still calls it.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_bus_register_notification_callback")]
    private static extern PolyBusDllResult poly_bus_register_notification_callback_(
        IntPtr apiNativeContext,
        [MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);

    /// <summary>
    /// Pass the same delegate instance that was registered so that it marshals to the same function
    /// pointer.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_bus_unregister_notification_callback")]
    private static extern PolyBusDllResult poly_bus_unregister_notification_callback_(
        IntPtr apiNativeContext,
        [MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);

    /// <summary>
    /// On success the native side writes a response handle into response. That handle stays valid
    /// until it is passed to poly_bus_free.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_bus_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_bus_request_(
        IntPtr apiNativeContext,
        byte[] request,
        ref IntPtr response);

    [DllImport(LibraryName, EntryPoint = "poly_bus_get_utf8", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr poly_bus_get_utf8_(
        IntPtr apiNativeContext,
        IntPtr response);

    [DllImport(LibraryName, EntryPoint = "poly_bus_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_bus_free_(
        IntPtr apiNativeContext,
        IntPtr response);

    /// <summary>
    /// apiNativeContext is passed by reference because the native side creates the context and
    /// writes its handle back.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_initialize_context_ex2", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_initialize_context_ex2_(
        ref IntPtr apiNativeContext,
        uint flags,
        byte[] filterData);

    [DllImport(LibraryName, EntryPoint = "poly_cleanup_context", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_cleanup_context_(IntPtr apiNativeContext);

    #endregion

    #region Interface Implementation

    public PolyBusDllResult poly_bus_get_devices(
        IntPtr apiNativeContext,
        byte[] jsBuffer,
        uint json_buffer_size,
        ref uint return_bytes,
        int Flags)
    {
        return poly_bus_get_devices_(apiNativeContext, jsBuffer, json_buffer_size, ref return_bytes, Flags);
    }

    public PolyBusDllResult poly_bus_register_notification_callback(
        IntPtr apiNativeContext,
        BusDeviceNotificationCallback Notification)
    {
        return poly_bus_register_notification_callback_(apiNativeContext, Notification);
    }

    public PolyBusDllResult poly_bus_unregister_notification_callback(
        IntPtr apiNativeContext,
        BusDeviceNotificationCallback Notification)
    {
        return poly_bus_unregister_notification_callback_(apiNativeContext, Notification);
    }

    public PolyBusDllResult poly_bus_request(
        IntPtr apiNativeContext,
        byte[] request,
        ref IntPtr response)
    {
        return poly_bus_request_(apiNativeContext, request, ref response);
    }

    /// <summary>
    /// Read the text before calling poly_bus_free on the same response, since freeing releases the
    /// memory the returned pointer refers to.
    /// </summary>
    public string poly_bus_get_utf8(IntPtr apiNativeContext, IntPtr response)
    {
        IntPtr ptr = poly_bus_get_utf8_(apiNativeContext, response);
        // PtrToStringUTF8 copies the native text into a managed string and returns null for a zero
        // pointer. That null is mapped to an empty string, so callers never receive null.
        return Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
    }

    public PolyBusDllResult poly_bus_free(IntPtr apiNativeContext, IntPtr response)
    {
        return poly_bus_free_(apiNativeContext, response);
    }

    public PolyBusDllResult poly_initialize_context_ex2(
        ref IntPtr apiNativeContext,
        uint flags,
        byte[] filterData)
    {
        // The ref is forwarded so that the handle written by the native side reaches the caller's
        // variable.
        return poly_initialize_context_ex2_(ref apiNativeContext, flags, filterData);
    }

    public PolyBusDllResult poly_cleanup_context(IntPtr apiNativeContext)
    {
        return poly_cleanup_context_(apiNativeContext);
    }

    #endregion
}
