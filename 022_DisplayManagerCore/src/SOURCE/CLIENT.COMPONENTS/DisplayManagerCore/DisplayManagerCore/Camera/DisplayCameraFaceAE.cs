/*
 * Exposes the camera's face-based auto exposure switch as a boolean feature, with true passed to
 * the base class. Support comes from a dedicated query to the camera handler rather than from an
 * identifier list. A supported camera then has its current status read and cached. After Dispose
 * the device reference is null, and both the read and write paths check for that and return false
 * instead of calling the handler.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using System;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Provider for Display Camera Face AE feature
    /// </summary>
    public class DisplayCameraFaceAE : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraFaceAE(IFeatureDevice device) :
            base(CameraFeatureName.CameraFaceAE, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraFaceAE), true)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();

            // Support is decided by the handler's own query, made after Initialize has run.
            IsSupported = ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetFaceAESupportStatus(_device.GetDeviceId());
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information("Failed to get value for feature Display Camera Face AE while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                // Unsupported cameras skip the initial read, so the cached value stays as the base
                // class set it.
                return;
            }

            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error("Failed to get initial value for Display Camera Face AE on camera: " + _device.GetDeviceId() + ".");
                return;
            }

            SetValueLocal(value);
        }

        public override void Dispose()
        {
            _device = null;
            // Clearing IsSupported together with the device reference marks the instance as no
            // longer usable.
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Starts at DefaultValue so a disposed instance still hands back a defined value
            // alongside false.
            value = DefaultValue;
            if (_device == null)
            {
                Serilog.Log.Warning("GetFeatureValueFromDisplay called on a disposed DisplayCameraFaceAE instance.");
                return false;
            }
            bool status;
            bool gotValue = ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).GetFaceAEStatus(_device.GetDeviceId(), out status);
            // The handler's out value is returned even when gotValue is false, so callers must
            // check the return value before trusting it.
            value = status;
            if (!gotValue)
            {
                Serilog.Log.Warning("GetFaceAEStatus returned failure for device: " + _device.GetDeviceId());
            }
            return gotValue;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (_device == null)
            {
                Serilog.Log.Warning("SetFeatureValueToDisplay called on a disposed DisplayCameraFaceAE instance.");
                return false;
            }
            // Any bool is passed straight to the handler; non-bool values return false.
            if (value is bool boolValue)
            {
                return ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).SetFaceAEStatus(_device.GetDeviceId(), boolValue);
            }
            return false;
        }
        
        public override bool SetValue(object newValue)
        {
            // A rejected write leaves the cache unchanged because && skips SetValueLocal.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
