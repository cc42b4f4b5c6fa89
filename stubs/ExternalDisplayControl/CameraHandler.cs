// Stand-in for the monitor-control kit's camera handler (DisplayControlsV2.CameraHandler): the UVC
// properties (Media Foundation / DirectShow on Windows) and HP AI-camera features of the cameras of
// the attached virtual monitors, addressed by device path.
using System.Collections.Generic;
using System.Linq;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.MediaFoundation;
using IXVEVO.ExternalDisplayControl.Model.Camera;

namespace IXVEVO.ExternalDisplayControl
{
    public class CameraHandler : ICameraHandlerV2
    {
        private readonly DisplayControlsV2 _controls;

        internal CameraHandler(DisplayControlsV2 controls)
        {
            _controls = controls;
        }

        public List<MFDevice> GetAllCameraDevices() =>
            _controls.Monitors.Where(m => m.Camera != null).Select(m => new MFDevice { Name = m.Camera!.Name, DevicePath = m.Camera.DevicePath }).ToList();

        private bool Get(string devicePath, string property, out CameraPropertyValues values)
        {
            values = null!;
            return _controls.FindCamera(devicePath)?.TryGet(property, out values) == true;
        }

        private bool Set(string devicePath, string property, int value) => _controls.FindCamera(devicePath)?.TrySet(property, value) == true;

        private bool GetAI(string devicePath, string feature, out bool status)
        {
            var camera = _controls.FindCamera(devicePath);
            status = false;
            lock (camera?.Sync ?? this)
            {
                return camera != null && camera.AIFeatures.TryGetValue(feature, out status);
            }
        }

        private bool SetAI(string devicePath, string feature, bool status)
        {
            var camera = _controls.FindCamera(devicePath);
            if (camera == null)
            {
                return false;
            }
            lock (camera.Sync)
            {
                if (!camera.AIFeatures.ContainsKey(feature))
                {
                    return false;
                }
                camera.AIFeatures[feature] = status;
                return true;
            }
        }

        public bool GetBrightnessStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Brightness", out values);
        public bool SetBrightnessStatus(string devicePath, int value) => Set(devicePath, "Brightness", value);
        public bool GetContrastStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Contrast", out values);
        public bool SetContrastStatus(string devicePath, int value) => Set(devicePath, "Contrast", value);
        public bool GetBackLightCompensationStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "BackLightCompensation", out values);
        public bool SetBackLightCompensationStatus(string devicePath, int value) => Set(devicePath, "BackLightCompensation", value);
        public bool GetPanStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Pan", out values);
        public bool SetPanStatus(string devicePath, int value) => Set(devicePath, "Pan", value);
        public bool GetTiltStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Tilt", out values);
        public bool SetTiltStatus(string devicePath, int value) => Set(devicePath, "Tilt", value);
        public bool GetZoomStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Zoom", out values);
        public bool SetZoomStatus(string devicePath, int value) => Set(devicePath, "Zoom", value);
        public bool GetSaturationStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "Saturation", out values);
        public bool SetSaturationStatus(string devicePath, int value) => Set(devicePath, "Saturation", value);
        public bool GetWhiteBalanceStatus(string devicePath, out CameraPropertyValues values) => Get(devicePath, "WhiteBalance", out values);
        public bool SetWhiteBalanceStatus(string devicePath, int value) => Set(devicePath, "WhiteBalance", value);

        public bool GetAICameraAutoFramingStatus(string devicePath, out bool status) => GetAI(devicePath, "AutoFraming", out status);
        public bool SetAICameraAutoFramingStatus(string devicePath, bool status) => SetAI(devicePath, "AutoFraming", status);
        public bool GetAICameraBGBlurStatus(string devicePath, out bool status) => GetAI(devicePath, "BGBlur", out status);
        public bool SetAICameraBGBlurStatus(string devicePath, bool status) => SetAI(devicePath, "BGBlur", status);
        public bool GetAICameraFaceAEStatus(string devicePath, out bool status) => GetAI(devicePath, "FaceAE", out status);
        public bool SetAICameraFaceAEStatus(string devicePath, bool status) => SetAI(devicePath, "FaceAE", status);
        public bool GetAICameraHDRStatus(string devicePath, out bool status) => GetAI(devicePath, "HDR", out status);
        public bool SetAICameraHDRStatus(string devicePath, bool status) => SetAI(devicePath, "HDR", status);

        public bool GetFaceAESupportStatus(string devicePath) => _controls.FindCamera(devicePath)?.FaceAE.HasValue == true;

        public bool GetFaceAEStatus(string devicePath, out bool status)
        {
            var faceAE = _controls.FindCamera(devicePath)?.FaceAE;
            status = faceAE == true;
            return faceAE.HasValue;
        }

        public bool SetFaceAEStatus(string devicePath, bool status)
        {
            var camera = _controls.FindCamera(devicePath);
            if (camera?.FaceAE == null)
            {
                return false;
            }
            camera.FaceAE = status;
            return true;
        }

        public bool IsFOVSupported(string devicePath) => _controls.FindCamera(devicePath)?.FieldOfView.HasValue == true;

        public bool GetFOVValue(string devicePath, ref FOVType type)
        {
            var fov = _controls.FindCamera(devicePath)?.FieldOfView;
            if (!fov.HasValue)
            {
                return false;
            }
            type = fov.Value;
            return true;
        }

        /// <summary>Sets the field of view; the zoom range it leaves is returned.</summary>
        public bool SetFOVValue(string devicePath, FOVType type, out CameraPropertyValues values)
        {
            values = null!;
            var camera = _controls.FindCamera(devicePath);
            if (camera?.FieldOfView == null)
            {
                return false;
            }
            camera.FieldOfView = type;
            camera.TryGet("Zoom", out values);
            return true;
        }

        public bool ExecuteCameraReset(string devicePath)
        {
            var camera = _controls.FindCamera(devicePath);
            camera?.Reset();
            return camera != null;
        }
    }
}
