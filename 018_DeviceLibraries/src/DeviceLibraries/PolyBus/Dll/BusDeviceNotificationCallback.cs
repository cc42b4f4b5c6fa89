using System.Runtime.InteropServices;

namespace LensControlService.DeviceLibraries.PolyBus.Dll;

/// <summary>
/// The function that the PolyBus library calls with each notification, a UTF-8 JSON text.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void BusDeviceNotificationCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string data);
