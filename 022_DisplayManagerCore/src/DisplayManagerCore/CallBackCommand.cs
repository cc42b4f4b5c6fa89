/*
 * Enumerates callback event kinds with fixed explicit numbers, from attach and detach through
 * firmware-update progress.
 */
namespace DisplayManagerCore
{
    public enum CallBackCommand
    {
        EVENT_ATTACHED = 0,
        EVENT_DETACHED = 1,
        EVENT_SETTING_UPDATE = 2,
        EVENT_FIRMWARE_UPDATE_AVAILABLE = 3,
        EVENT_FIRMWARE_UPDATE_STARTED = 4,
        EVENT_FIRMWARE_UPDATE_COMPLETED = 5
    }
}
