/*
 * Plain data describing one display. Every string starts empty and the state starts as Offline
 * until set, as Display.CreateInfo does.
 */
namespace DisplayManagerCore
{
    public class DisplayInfo
    {
        public string DeviceId { get; set; } = string.Empty;

        public string FirmwareVersion { get; set; } = string.Empty;

        public string Manufacturer { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;

        public string ProductName { get; set; } = string.Empty;

        public string SerialNumber { get; set; } = string.Empty;

        public string VendorId { get; set; } = string.Empty;

        public DisplayState State { get; set; } = DisplayState.Offline;
    }
}
