/*
 * Recognises a device whose Pid is "760" and whose firmware is "821", and builds firmware info for
 * it that keeps the given Id, release notes and Url but sets Version to "821".
 */
namespace LensControlService.Utilities.Device
{
    public static class HP960Firmware821Provider
    {
        private const string Hp960Pid = "760";
        private const string FirmwareVersion821 = "821";

        public static bool IsHp960CameraWithFirmware821(DeviceData deviceData)
        {
            // Both comparisons are ordinal and case-sensitive, so both strings must match exactly.
            return deviceData.Pid == Hp960Pid && deviceData.FirmwareVersion == FirmwareVersion821;
        }

        public static SteppedFirmwareInfo GetFirmwareInfoForHp960CameraWithFirmware821(SteppedFirmwareInfo firmwareInfo)
        {
            // Builds a new object and leaves the input unchanged; only these four properties are
            // copied or set.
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
