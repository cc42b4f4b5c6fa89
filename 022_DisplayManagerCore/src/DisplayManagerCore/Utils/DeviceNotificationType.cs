/*
 * Tells observers whether a notification concerns the device list or one device's setting.
 */
namespace DisplayManagerCore.Utils
{
    public enum DeviceNotificationType
    {
        DeviceListUpdate,
        DeviceSettingUpdate
    }
}
