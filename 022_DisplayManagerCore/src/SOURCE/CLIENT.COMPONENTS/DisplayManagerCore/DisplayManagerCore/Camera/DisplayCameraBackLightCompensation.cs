/*
 * Maps the camera's backlight compensation property onto a boolean feature. Support is decided by
 * whether the first read from the camera handler succeeds, so a camera that cannot report the
 * property hides the feature. The numeric property is turned into a bool on the way in and back
 * into 1 or 0 on the way out. Writes reach the local cache only after the camera accepts them.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using Serilog;
using System;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Provider for Display Camera BackLight Compensation feature
    /// </summary>
    public class DisplayCameraBackLightCompensation : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraBackLightCompensation(IFeatureDevice device) :
            base(CameraFeatureName.CameraBackLightCompensation, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraBackLightCompensation), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // A failed read marks the feature unsupported; a successful one also gives the initial
            // value used below.
            IsSupported = GetFeatureValueFromDisplay(out object value);
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information("Failed to get value for feature Display Camera BackLight Compensation while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                // An unsupported camera gets no cached value.
                return;
            }

            SetValueLocal(value);
        }

        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // A failed handler call leaves value null and returns false.
            if(!((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetBackLightCompensationStatus(_device.GetDeviceId(), out IXVEVO.ExternalDisplayControl.Model.Camera.CameraPropertyValues result))
            {
                value = null;
                return false;
            }

            // Only a current value of exactly 1 reads as on; for example 0 gives false, and 2 also
            // gives false.
            value = result.CurrentValue == 1;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if(value is bool boolValue)
            {
                if (!IsValidValue(boolValue))
                {
                    return false;
                }
                // true is sent as 1 and false as 0, the inverse of the read mapping for those two
                // values.
                return ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).SetBackLightCompensationStatus(_device.GetDeviceId(), boolValue ? 1 : 0);

            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The short-circuit means a rejected write leaves the cached value as it was.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Returns the cache; the camera is not queried.
            return GetValueLocal();
        }
    }
}
