/*
 * Recognises a device whose Pid is "714a" and whose firmware is "821", and returns a copy of the
 * given firmware info with Version set to "821".
 */
namespace LensControlService.Utilities.Device
{
    public static class HP620Firmware821Provider
    {
        private const string Hp620Pid = "714a";
        private const string FirmwareVersion821 = "821";

        public static bool IsHp620CameraWithFirmware821(DeviceData deviceData)
        {
            // String equality is ordinal and case-sensitive, so a Pid of "714A" does not match.
            return deviceData.Pid == Hp620Pid && deviceData.FirmwareVersion == FirmwareVersion821;
        }

        public static SteppedFirmwareInfo GetFirmwareInfoForHp620CameraWithFirmware821(SteppedFirmwareInfo firmwareInfo)
        {
            // Leaves the input unchanged; Id, release notes and Url are copied into the new
            // object.
            return new SteppedFirmwareInfo
            {
                Id = firmwareInfo.Id,
                ReleaseNotes = firmwareInfo.ReleaseNotes,
                Url = firmwareInfo.Url,
                Version = FirmwareVersion821,
            };
        }
    }
}
