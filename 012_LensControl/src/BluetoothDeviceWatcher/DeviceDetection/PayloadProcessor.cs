/*
 * Decodes a 9-byte pairing notification into MAC address, device id and Bluetooth type strings.
 * Each method returns an empty string for null input or any other length.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace BluetoothDeviceWatcher.DeviceDetection;

public static class PayloadProcessor
{
    private const int BluetoothPairingTypeIndex = 8;
    private const int MacAddressLength = 6;
    private const int DeviceIdOffset = 3;
    public const int HpPairNotificationBufferSize = 9;

    public static string MacAddressFromPayload(byte[] data)
    {
        if (data is null || data.Length != HpPairNotificationBufferSize)
        {
            return "";
        }

        // Reversing the array and then reading six bytes from index 3 takes original bytes 0 to 5
        // in reverse order. For example, bytes 01 to 09 reverse to 09 to 01 and give
        // "06-05-04-03-02-01", which is returned as "06:05:04:03:02:01".
        string macAddress = BitConverter.ToString(Enumerable.Reverse(data).ToArray(), DeviceIdOffset, MacAddressLength);
        try
        {
            PhysicalAddress.Parse(macAddress);
        }
        catch (FormatException)
        {
            return "";
        }

        return macAddress.Replace('-', ':').ToLower();
    }

    public static string DeviceIdFromPayload(byte[] data)
    {
        if (data is null || data.Length != HpPairNotificationBufferSize)
        {
            return "";
        }

        // Reads bytes 6 and 7 in machine byte order; on little-endian hardware, 07 08 gives 2055.
        return BitConverter.ToUInt16(data, MacAddressLength).ToString();
    }

    public static string DeviceBluetoothTypeFromPayload(byte[] data)
    {
        if (data is null || data.Length != HpPairNotificationBufferSize)
        {
            return "";
        }

        int bthPairType = data[BluetoothPairingTypeIndex];
        return bthPairType.ToString();
    }
}
