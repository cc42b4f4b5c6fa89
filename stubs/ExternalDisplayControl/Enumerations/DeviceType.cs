// Stand-in for the monitor-control kit's DeviceType: what a device-change message is about.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum DeviceType
    {
        Display,
        Camera,
    }
}
