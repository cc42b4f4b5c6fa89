/*
 * Display names for device properties, held in public static fields that are neither const nor
 * readonly, so any code can reassign them at run time.
 */
namespace LensControlService.Utilities.DeviceStructures
{
    public static class DevicePropertyNames
    {
        public static string Ipv4AddrPropName = "IP Address";
        public static string MacAddressPropName = "MAC Address";
        public static string MainMacAddressName = "Device Info Main MAC Address";
        public static string BluetoothMacAddressName = "Device Info Bluetooth MAC Address";
    }
}
