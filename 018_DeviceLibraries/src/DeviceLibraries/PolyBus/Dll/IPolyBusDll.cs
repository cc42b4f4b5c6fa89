/*
 * Declares the native PolyBus entry points as interface methods under their C names; every call
 * other than context creation takes the context handle that poly_initialize_context_ex2 fills.
 */
namespace LensControlService.DeviceLibraries.PolyBus.Dll;

/// <summary>
/// The functions of the native PolyBus library, replaceable in tests.
/// </summary>
public interface IPolyBusDll
{
    /// <summary>
    /// The caller passes a byte buffer and its size; return_bytes comes back through ref.
    /// </summary>
    PolyBusDllResult poly_bus_get_devices(IntPtr apiNativeContext, byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags);
    PolyBusDllResult poly_bus_register_notification_callback(IntPtr apiNativeContext, BusDeviceNotificationCallback Notification);
    PolyBusDllResult poly_bus_unregister_notification_callback(IntPtr apiNativeContext, BusDeviceNotificationCallback Notification);
    /// <summary>
    /// The response handle filled here is the one that poly_bus_get_utf8 reads and poly_bus_free
    /// takes.
    /// </summary>
    PolyBusDllResult poly_bus_request(IntPtr apiNativeContext, byte[] request, ref IntPtr response);
    string poly_bus_get_utf8(IntPtr apiNativeContext, IntPtr response);
    PolyBusDllResult poly_bus_free(IntPtr apiNativeContext, IntPtr response);
    /// <summary>
    /// The context comes back by ref and is ended with poly_cleanup_context.
    /// </summary>
    PolyBusDllResult poly_initialize_context_ex2(ref IntPtr apiNativeContext, uint flags, byte[] filterData);
    PolyBusDllResult poly_cleanup_context(IntPtr apiNativeContext);
}
