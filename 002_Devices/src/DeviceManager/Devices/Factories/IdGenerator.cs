/*
 * Builds a string id for a device from its vendor id, product id, connection type, serial number
 * and, for earbuds, a charge case serial. Generate branches on the connection type: network
 * devices get an HP_NTW prefix, USB and Bluetooth each map known vendor ids to vendor names
 * through their own tables, and other connections use the raw hex vendor id. The USB, Bluetooth
 * and fallback paths end in BuildId, which joins vendor, optional product id and serial with
 * underscores and writes SERIALLESS for a blank serial. An empty string means no id could be
 * built.
 */
using LensControlService.Interfaces.Dfu;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal sealed class VendorString
{
    public const string PLT = "PLT";
    public const string POLY = "POLY";
    public const string DELL = "DELL";
    public const string HP = "HP";
}

internal sealed class IdConstants
{
    public const string Serialless = "SERIALLESS";
    public const string Earbuds = "EARBUDS";
    public const string HpNetwork = "HP_NTW";
}

internal sealed class IdGenerator
{
    public static string Generate(DeviceInfo deviceInfo, string? chargeCaseSerial = null)
    {
        // A zero VID or PID is treated as device info that is not yet filled in, so no id is
        // produced.
        if (deviceInfo.Vid == 0 ||
            deviceInfo.Pid == 0) //uninitailized device
        {
            return string.Empty;
        }

        //Network devices.
        if (deviceInfo.ConnectionType == DeviceConnection.Network)
        {
            return GenerateForNetworkDevice(deviceInfo.SerialNumber);
        }

        if (deviceInfo.ConnectionType == DeviceConnection.USB)
        {
            // Earbuds without a charge case serial fall through to the normal USB path and use
            // their own serial.
            if (deviceInfo.DeviceType == DeviceType.Earbuds && !string.IsNullOrWhiteSpace(chargeCaseSerial))
            {
                return GenerateForDongleEarbuds(deviceInfo.Vid, deviceInfo.Pid, chargeCaseSerial);
            }
            return GenerateForUsbDevice(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber, deviceInfo.FirmwareVersion);
        }
        if (deviceInfo.ConnectionType == DeviceConnection.Bluetooth)
        {
            if (deviceInfo.DeviceType == DeviceType.Earbuds && !string.IsNullOrWhiteSpace(chargeCaseSerial))
            {
                return GenerateForEarbuds(deviceInfo.Vid, deviceInfo.Pid, chargeCaseSerial);
            }
            return GenerateForBluetoothDevice(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber);
        }

        // Any other connection type uses the raw hex VID, e.g. vid 0x1234 gives
        // 0X1234_0X..._serial, with SERIALLESS when the serial is blank.
        return BuildId(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber);
    }

    private static string GenerateForEarbuds(int vid, int pid, string chargeCaseSerial)
    {
        // The charge case serial, prefixed with EARBUDS_, replaces the device's own serial, e.g.
        // Bluetooth VID 0x47F with case serial C123 gives PLT_EARBUDS_C123.
        return GenerateForBluetoothDevice(vid, pid, $"{IdConstants.Earbuds}_{chargeCaseSerial}");
    }

    private static string GenerateForDongleEarbuds(int vid, int pid, string chargeCaseSerial)
    {
        // No firmware version is passed, but the serial built here is never blank, so the
        // serialless check is not reached.
        return GenerateForUsbDevice(vid, pid, $"{IdConstants.Earbuds}_{chargeCaseSerial}");
    }

    /// <summary>
    /// Without a serial, an id is produced only for PIDs accepted by SeriallessDeviceHelper; that
    /// id keeps the PID and ends in SERIALLESS.
    /// </summary>
    private static string GenerateForUsbDevice(int vid, int pid, string? serialNumber = null, string? firmwareVersion = null)
    {
        if (string.IsNullOrWhiteSpace(serialNumber) &&
            !SeriallessDeviceHelper.ShouldGenerateDeviceId(pid, firmwareVersion))
        {
            return string.Empty;
        }

        // Unknown vendor ids fall back to lowercase hex such as 0X0abc, which BuildId upper-cases.
        string vendorString = vid switch
        {
            0x47F => VendorString.PLT,
            0x95D => VendorString.POLY,
            0x413C => VendorString.DELL,
            0x3F0 => VendorString.HP,
            _ => $"0X{vid:x4}",
        };

        return BuildId(vendorString, pid, serialNumber);
    }

    private static string GenerateForBluetoothDevice(int vid, int pid, string? serialNumber = null)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return string.Empty;
        }

        // Bluetooth uses its own VID table, so the same vendor name can come from VIDs that differ
        // from the USB ones.
        string vendorString = vid switch
        {
            0x55 => VendorString.PLT, //Some Bluetooth devices report a legacy VID
            0x47F => VendorString.PLT,
            0x59E => VendorString.POLY,
            0x41E => VendorString.DELL,
            0x65 => VendorString.HP,
            0x3F0 => VendorString.HP,
            _ => $"0X{vid:x4}",
        };

        return BuildId(vendorString, pid, serialNumber);
    }

    private static string CheckAndReturnSerialNumber(string? serialNumber)
    {
        // Serialless
        return string.IsNullOrWhiteSpace(serialNumber) ? IdConstants.Serialless : serialNumber;
    }

    private static string GenerateForNetworkDevice(string? serialNumber)
    {
        // Network ids ignore VID and PID: HP_NTW_ followed by the serial, or HP_NTW_SERIALLESS.
        return $"{IdConstants.HpNetwork}_{CheckAndReturnSerialNumber(serialNumber)}";
    }

    private static string BuildId(int vid, int pid, string? serialNumber = null)
    {
        return BuildId($"0X{vid:x4}".ToUpper(), pid, CheckAndReturnSerialNumber(serialNumber));
    }

    private static string BuildId(string vendorString, int pid, string? serialNumber = null)
    {
        // For a PID in DfuModePids.Cameras the id uses pid - 1, e.g. 0x0A01 is written as _0X0A00.
        bool isCamera = DfuModePids.Cameras.Contains(pid);
        string normalPid = $"_0X{(isCamera ? pid - 1 : pid):x4}";

        // PLT and POLY ids with a serial omit the PID, e.g. PLT_ABC123; other vendors and
        // serialless ids keep it, e.g. DELL_0X1234_ABC123.
        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            if (vendorString == VendorString.PLT || vendorString == VendorString.POLY)
            {
                normalPid = "";
            }
        }

        return vendorString.ToUpper() + normalPid.ToUpper() + "_" + CheckAndReturnSerialNumber(serialNumber);
    }
}
