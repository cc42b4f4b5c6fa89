// Stand-in for the monitor-control kit's WebCamStatus: whether the monitor's webcam is switched on.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum WebCamStatus
    {
        WEBCAM_STATUS_ON,
        WEBCAM_STATUS_OFF,
    }
}
