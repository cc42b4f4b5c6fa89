/*
 * Forwards to Overlapped.Unpack and Overlapped.Free after casting the raw pointer to
 * NativeOverlapped*, keeping pointer code behind IOverlappedWrapper so callers pass plain nint
 * values.
 */
using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public sealed class OverlappedWrapper : IOverlappedWrapper
{
    public unsafe System.Threading.Overlapped CallUnpack([In] nint pNativeOverlapped)
    {
        return System.Threading.Overlapped.Unpack((System.Threading.NativeOverlapped*)pNativeOverlapped);
    }

    public unsafe void CallFree([In] nint pNativeOverlapped)
    {
        System.Threading.Overlapped.Free((System.Threading.NativeOverlapped*)pNativeOverlapped);
    }
}
