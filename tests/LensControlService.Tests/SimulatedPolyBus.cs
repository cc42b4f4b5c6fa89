/*
 * Wraps the real PolyBusDll behind IPolyBusDll and passes every call through unchanged, with two
 * additions. poly_initialize_context_ex2 keeps the context the service creates, which Attach and
 * Detach later use to send simulator requests on the service's own context. poly_bus_request
 * records each request's JSON before forwarding it. Attach and Detach therefore work only after
 * the service has initialized its context.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using LensControlService.DeviceLibraries.PolyBus.Dll;

namespace LensControlService.Tests;

/// <summary>
/// The real PolyBus library (the stand-in in the test's output), remembering the service's context so that a test
/// can plug and unplug the stand-in's devices with its simulator requests, and recording the service's requests.
/// </summary>
public sealed class SimulatedPolyBus : IPolyBusDll
{
    private readonly IPolyBusDll dll = new PolyBusDll();
    /// <summary>
    /// Zero until poly_initialize_context_ex2 runs; it then holds the service's context for the
    /// simulator requests.
    /// </summary>
    private IntPtr context;

    /// <summary>The requests that the service sent to the library, in order.</summary>
    public ConcurrentQueue<JsonNode> Requests { get; } = new();

    public void Attach(string busDeviceId) => Simulate("/simulator/attach", busDeviceId);

    public void Detach(string busDeviceId) => Simulate("/simulator/detach", busDeviceId);

    public PolyBusDllResult poly_initialize_context_ex2(ref IntPtr apiNativeContext, uint flags, byte[] filterData)
    {
        var result = dll.poly_initialize_context_ex2(ref apiNativeContext, flags, filterData);
        // The library writes the new context through the ref parameter, so it is read back only
        // after the call.
        context = apiNativeContext;
        return result;
    }

    public PolyBusDllResult poly_bus_get_devices(IntPtr apiNativeContext, byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags) =>
        dll.poly_bus_get_devices(apiNativeContext, jsBuffer, json_buffer_size, ref return_bytes, Flags);

    public PolyBusDllResult poly_bus_register_notification_callback(IntPtr apiNativeContext, BusDeviceNotificationCallback Notification) =>
        dll.poly_bus_register_notification_callback(apiNativeContext, Notification);

    public PolyBusDllResult poly_bus_unregister_notification_callback(IntPtr apiNativeContext, BusDeviceNotificationCallback Notification) =>
        dll.poly_bus_unregister_notification_callback(apiNativeContext, Notification);

    public PolyBusDllResult poly_bus_request(IntPtr apiNativeContext, byte[] request, ref IntPtr response)
    {
        // Requests arrive as zero-terminated UTF-8, so the trailing zeros are trimmed and
        // JsonNode.Parse sees only the JSON text. Parsing happens before forwarding, so a request
        // that is not valid JSON throws here and is never passed on.
        Requests.Enqueue(JsonNode.Parse(request.AsSpan().TrimEnd((byte)0))!);
        return dll.poly_bus_request(apiNativeContext, request, ref response);
    }

    public string poly_bus_get_utf8(IntPtr apiNativeContext, IntPtr response) => dll.poly_bus_get_utf8(apiNativeContext, response);

    public PolyBusDllResult poly_bus_free(IntPtr apiNativeContext, IntPtr response) => dll.poly_bus_free(apiNativeContext, response);

    public PolyBusDllResult poly_cleanup_context(IntPtr apiNativeContext) => dll.poly_cleanup_context(apiNativeContext);

    private void Simulate(string resource, string busDeviceId)
    {
        IntPtr response = IntPtr.Zero;
        // Shaped like the service's own requests: JSON text followed by a terminating zero byte.
        var request = Encoding.UTF8.GetBytes($$"""{"method":"POST","request_id":1,"device_id":"{{busDeviceId}}","resource_id":"{{resource}}"}""" + "\0");
        // Verify is given the resource so that a failing result names the simulator request that
        // failed.
        PolyBusDllResultVerifier.Verify(dll.poly_bus_request(context, request, ref response), resource);
        dll.poly_bus_free(context, response);
    }
}
