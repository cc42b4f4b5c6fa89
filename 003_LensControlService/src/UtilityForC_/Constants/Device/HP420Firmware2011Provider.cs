/*
 * Recognises a device whose Pid is "794a" and whose firmware is "2011", and returns a copy of the
 * given firmware info with Version set to "2011".
 */
namespace LensControlService.Utilities.Device
{
    public static class HP420Firmware2011Provider
    {
        private const string Hp420Pid = "794a";
        private const string FirmwareVersion2011 = "2011";

        public static bool IsHp420CameraWithFirmware2011(DeviceData deviceData)
        {
            // The comparison is ordinal and case-sensitive; both the Pid and the version must
            // match.
            return deviceData.Pid == Hp420Pid && deviceData.FirmwareVersion == FirmwareVersion2011;
        }

        public static SteppedFirmwareInfo GetFirmwareInfoForHp420CameraWithFirmware2011(SteppedFirmwareInfo firmwareInfo)
        {
            // Only Id, ReleaseNotes and Url are copied; the input object is not modified.
            return new SteppedFirmwareInfo
            {
                Id = firmwareInfo.Id,
                ReleaseNotes = firmwareInfo.ReleaseNotes,
                Url = firmwareInfo.Url,
                Version = FirmwareVersion2011,
            };
        }
    }
}
