/*
 * Turns the camera's AI background blur switch into a boolean feature. The constructor marks it
 * supported only when the device id contains one of the AI camera identifiers. For those cameras
 * it reads the current blur status from the camera handler into the local cache. Writes are
 * validated, sent to the camera, and cached only on success, while reads return the cached value.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using Serilog;
using System;
using System.Linq;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Provider for Display Camera AI BG Blur feature
    /// </summary>
    public class DisplayCameraAIBGBlur : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraAIBGBlur(IFeatureDevice device) :
            base(CameraFeatureName.CameraAIBGBlur, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraAIBGBlur), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Check if the device id contains one of the VID/PID entries of AI supported cameras. If found, the feature is supported.
            IsSupported = CameraFeatureNameDefines.AICameraVidPids.Any(vid_pid => _device.GetDeviceId().Contains(vid_pid));
            // Hiding follows support, so unsupported cameras never show the setting.
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information($"Feature Display Camera BG Blur is not supported on camera: {_device.GetDeviceId()}. Feature will not be visible.");
                // No initial read happens for unsupported cameras, so nothing is cached here.
                return;
            }

            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error($"Failed to get initial value for Display Camera BG Blur on camera: {_device.GetDeviceId()}.");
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
        /// The handler fills the status through an out parameter, which is returned boxed as a
        /// bool.
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetAICameraBGBlurStatus(_device.GetDeviceId(), out bool status);

            value = status;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only a boxed bool that IsValidValue accepts reaches the camera; anything else yields
            // false.
            if (value is bool boolValue)
            {
                if (!IsValidValue(boolValue))
                {
                    return false;
                }
                return ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).SetAICameraBGBlurStatus(_device.GetDeviceId(), boolValue);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The cache is updated only after the camera accepts the value, because && skips
            // SetValueLocal on failure.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cached value; the camera is not asked again.
            return GetValueLocal();
        }
    }
}
