/*
 * Mutable value type carrying a detected device's macAddress, deviceId and devBtType strings.
 */
namespace LensControlService.BluetoothDeviceWatcher;

public struct DetectedBluetoothDevice
{
    public string macAddress;
    public string deviceId;
    public string devBtType;
}
