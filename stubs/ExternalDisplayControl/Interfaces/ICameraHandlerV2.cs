// Stand-in for the monitor-control kit's ICameraHandlerV2: adds field of view, pan, tilt, zoom,
// saturation and white balance.
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Model.Camera;

namespace IXVEVO.ExternalDisplayControl.Interfaces
{
    public interface ICameraHandlerV2 : ICameraHandler
    {
        bool IsFOVSupported(string devicePath);
        bool GetFOVValue(string devicePath, ref FOVType type);
        bool SetFOVValue(string devicePath, FOVType type, out CameraPropertyValues values);
        bool GetPanStatus(string devicePath, out CameraPropertyValues values);
        bool SetPanStatus(string devicePath, int value);
        bool GetTiltStatus(string devicePath, out CameraPropertyValues values);
        bool SetTiltStatus(string devicePath, int value);
        bool GetZoomStatus(string devicePath, out CameraPropertyValues values);
        bool SetZoomStatus(string devicePath, int value);
        bool GetSaturationStatus(string devicePath, out CameraPropertyValues values);
        bool SetSaturationStatus(string devicePath, int value);
        bool GetWhiteBalanceStatus(string devicePath, out CameraPropertyValues values);
        bool SetWhiteBalanceStatus(string devicePath, int value);
    }
}
