// Stand-in for the monitor-control kit's MFDevice: a camera found through Media Foundation.
namespace IXVEVO.ExternalDisplayControl.MediaFoundation
{
    public class MFDevice
    {
        public string Name { get; set; } = string.Empty;
        public string DevicePath { get; set; } = string.Empty;
    }
}
