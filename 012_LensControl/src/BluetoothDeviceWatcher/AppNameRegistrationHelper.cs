/*
 * Builds one device's registration name by joining a fixed prefix, the MAC address and the device
 * id with underscores.
 */
using LensControlService.Events;

namespace LensControlService.BluetoothDeviceWatcher;

public static class AppNameRegistrationHelper
{
    private const string HpPairRegistrationAppPrefix = "HpPairUi";

    public static string PrepareHpPairName(string macAddress, string deviceId) =>
        $"{HpPairRegistrationAppPrefix}_{macAddress}_{deviceId}";
}
