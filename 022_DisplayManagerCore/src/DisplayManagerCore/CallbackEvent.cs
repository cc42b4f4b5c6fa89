/*
 * Carries the result of one callback: the command, the device, whether it succeeded, and optional
 * firmware, display info and setting payloads.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore
{
    public class CallbackEvent
    {
        public CallBackCommand Command { get; set; }

        public string DeviceId { get; set; }

        public object FirmwareVersion { get; set; }

        public bool Success { get; set; }

        public DisplayInfo DisplayInfo { get; set; }
        public DisplaySetting DisplaySetting { get; set; }
    }
}
