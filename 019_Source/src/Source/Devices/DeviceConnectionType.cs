/*
 * Physical link of a device; Unknown is the zero default.
 */
namespace CallControl.Devices;

public enum DeviceConnectionType
{
    Unknown = 0,
    Bluetooth = 1,
    Usb = 2
}
