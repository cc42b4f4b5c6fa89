// Stand-in for the monitor-control kit's ICameraHandler: UVC and AI properties of the cameras,
// addressed by device path.
using System.Collections.Generic;
using IXVEVO.ExternalDisplayControl.MediaFoundation;
using IXVEVO.ExternalDisplayControl.Model.Camera;

namespace IXVEVO.ExternalDisplayControl.Interfaces
{
    public interface ICameraHandler
    {
        List<MFDevice> GetAllCameraDevices();
        bool GetBrightnessStatus(string devicePath, out CameraPropertyValues values);
        bool SetBrightnessStatus(string devicePath, int value);
        bool GetContrastStatus(string devicePath, out CameraPropertyValues values);
        bool SetContrastStatus(string devicePath, int value);
        bool GetBackLightCompensationStatus(string devicePath, out CameraPropertyValues values);
        bool SetBackLightCompensationStatus(string devicePath, int value);
        bool GetFaceAESupportStatus(string devicePath);
        bool GetFaceAEStatus(string devicePath, out bool status);
        bool SetFaceAEStatus(string devicePath, bool status);
        bool GetAICameraAutoFramingStatus(string devicePath, out bool status);
        bool SetAICameraAutoFramingStatus(string devicePath, bool status);
        bool GetAICameraBGBlurStatus(string devicePath, out bool status);
        bool SetAICameraBGBlurStatus(string devicePath, bool status);
        bool GetAICameraFaceAEStatus(string devicePath, out bool status);
        bool SetAICameraFaceAEStatus(string devicePath, bool status);
        bool GetAICameraHDRStatus(string devicePath, out bool status);
        bool SetAICameraHDRStatus(string devicePath, bool status);
        bool ExecuteCameraReset(string devicePath);
    }
}
