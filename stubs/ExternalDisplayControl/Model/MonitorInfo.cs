// Stand-in for the monitor-control kit's MonitorInfo: what the kit reports about one monitor.
namespace IXVEVO.ExternalDisplayControl.Model
{
    public class MonitorInfo
    {
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>EDID manufacturer id, e.g. "HPN".</summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>EDID product code in hex, e.g. "3B4C".</summary>
        public string ProductCodeIDString { get; set; } = string.Empty;

        public string UserFriendlyName { get; set; } = string.Empty;

        public FirmwareInfo? FirmwareInfo { get; set; }
    }
}
