// Stand-in for the monitor-control kit's FirmwareInfo.
namespace IXVEVO.ExternalDisplayControl.Model
{
    public class FirmwareInfo
    {
        public string HWRevision { get; set; } = string.Empty;
    }
}
