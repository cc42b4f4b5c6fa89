/*
 * Presents the camera's brightness as an integer feature whose range comes from the device. The
 * constructor runs Initialize, which reads the brightness property once and replaces the 0 to 100
 * range given to the base class with the reported minimum, maximum and step. Initialize then
 * caches the current value and marks the feature supported. Writes go to the camera before the
 * cache, and reads return the cache.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using Serilog;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using System;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Provider for Display Camera Brightness feature
    /// </summary>
    public class DisplayCameraBrightness : IntFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraBrightness(IFeatureDevice device) :
            base(CameraFeatureName.CameraBrightness, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraBrightness), 0, 100)
        {

            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // Must come after Initialize, because IsSupported becomes true only at the end of a
            // successful Initialize.
            IsVisible = IsSupported;
        }

        public override void Initialize()
        {
            // Step1: Get the brightness values from the display
            if (!((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetBrightnessStatus(_device.GetDeviceId(), out CameraPropertyValues result) || result == null)
            {
                Log.Information("Failed to get value for feature Display Camera Brightness while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                return;
            }

            // Step2: Update the range with the values from the display
            UpdateRange(result.Minimum, result.Maximum, result.SteppingDelta);

            // Step3: Set the local value with the value from the display
            SetValueLocal(result.CurrentValue);
            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Set before the call so the out value is null whenever false is returned.
            value = null;
            if (!((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetBrightnessStatus(_device.GetDeviceId(), out CameraPropertyValues result))
            {
                return false;
            }

            value = result.CurrentValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only boxed ints pass; other types, and ints rejected by IsValidValue, return false
            // without a camera call.
            if (value is int intValue)
            {
                if (!IsValidValue(intValue))
                {
                    return false;
                }

                return ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).SetBrightnessStatus(_device.GetDeviceId(), intValue);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The cache changes only when the camera accepted the value, since && skips
            // SetValueLocal on failure.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
