/*
 * Lets callers unpack or free a NativeOverlapped passed as a raw pointer, without writing unsafe
 * code.
 */
using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public interface IOverlappedWrapper
{
    System.Threading.Overlapped CallUnpack([In] IntPtr pNativeOverlapped);

    void CallFree([In] IntPtr pNativeOverlapped);
}
