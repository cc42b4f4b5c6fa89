/*
 * Presents the camera's AI face-based auto exposure switch as a boolean feature. Support is a
 * substring test: the device id must contain one of the entries in the AI camera identifier list.
 * Supported cameras have their status fetched from the camera handler once at construction and
 * kept locally. Setting a value contacts the camera first and caches the value only if the camera
 * reports success; getting a value reads the cache.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using System;
using System.Linq;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Provider for Display Camera AI Face AE feature
    /// </summary>
    public class DisplayCameraAIFaceAE : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraAIFaceAE(IFeatureDevice device) :
            base(CameraFeatureName.CameraAIFaceAE, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraAIFaceAE), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            //find if the feature is supported on the device, by checking the device id against the list of PIDs
            IsSupported = CameraFeatureNameDefines.AICameraVidPids.Any(vid_pid => _device.GetDeviceId().Contains(vid_pid));
            // Visibility mirrors the support decision made just above.
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information("Feature Display Camera AI Face AE is not supported on camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                // Leaving early means an unsupported camera is never queried for its status.
                return;
            }

            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error("Failed to get initial value for Display Camera AI Face AE on camera: " + _device.GetDeviceId() + ".");
                return;
            }

            SetValueLocal(value);
        }

        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        /// <summary>
        /// The status arrives through the handler's out parameter and is returned boxed as a bool.
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetAICameraFaceAEStatus(_device.GetDeviceId(), out bool status);

            value = status;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Anything other than a bool accepted by IsValidValue is refused with false before any
            // handler call.
            if (value is bool boolValue)
            {
                if (!IsValidValue(boolValue))
                {
                    return false;
                }

                return ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).SetAICameraFaceAEStatus(_device.GetDeviceId(), boolValue);

            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // Short-circuit order keeps the cache in step with the camera: a rejected write does
            // not touch it.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Answers from the cache with no device round trip.
            return GetValueLocal();
        }
    }
}
