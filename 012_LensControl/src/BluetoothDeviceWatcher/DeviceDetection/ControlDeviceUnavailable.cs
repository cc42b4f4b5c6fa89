/*
 * Win32Exception subtype carrying an error code, so callers can catch it apart from other Win32
 * errors.
 */
using System.ComponentModel;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

internal sealed class ControlDeviceUnavailable : Win32Exception
{
    public ControlDeviceUnavailable(int code) : base(code)
    {
    }
}
