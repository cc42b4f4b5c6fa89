using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Camera tilt as an integer setting. The 0–100 range is replaced by the camera's own range
    /// when Initialize succeeds.
    /// </summary>
    public class DisplayCameraTilt : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor for Camera FeatureDefinition
        /// </summary>
        public DisplayCameraTilt(IFeatureDevice device) : base(
            CameraFeatureName.CameraTilt,
            CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraTilt),
            0,
            100
            )
        {
            // Must be assigned before Initialize, which reads _device.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();

            // Follows Initialize, which alone sets IsSupported to true.
            IsVisible = IsSupported;
        }

        /// <summary>
        /// Initializes the data values for the feature.
        /// </summary>
        public override void Initialize()
        {
            var deviceId = _device.GetDeviceId();
            var cameraHandler = _device.GetDisplayControlsV2().CameraHandler;

            // A null property object is treated like a failed read. The feature stays hidden with
            // the default range.
            if (!cameraHandler.GetTiltStatus(deviceId, out CameraPropertyValues cameraPropertyValues) ||
                cameraPropertyValues is null)
            {
                Log.Information("Failed to get value for feature Display Camera Tilt" +
                    " while initializing feature definition for camera: " + deviceId + ". Feature will not be visible.");
                return;
            }

            // Applies the camera's range before storing its current value, so any range check in
            // SetValueLocal sees the real limits.
            UpdateRange(cameraPropertyValues.Minimum, cameraPropertyValues.Maximum, cameraPropertyValues.SteppingDelta);
            SetValueLocal(cameraPropertyValues.CurrentValue);

            // Set only after every step above succeeds.
            IsSupported = true;
        }

        /// <summary>
        /// Dispose of resources used by FeatureDefinition
        /// </summary>
        public override void Dispose()
        {
            _device = null;

            base.Dispose();
        }

        /// <summary>
        /// Get the feature value from display hardware
        /// </summary>
        /// <param name="value">int storing feature value</param>
        /// <returns>True if get successfully</returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            var deviceId = _device.GetDeviceId();

            var cameraHandler = _device.GetDisplayControlsV2().CameraHandler;

            var ret = cameraHandler.GetTiltStatus(deviceId, out var cameraPropertyValues);

            if (!ret)
            {
                return false;
            }

            value = cameraPropertyValues.CurrentValue;

            return true;
        }

        /// <summary>
        /// Sets the feature value to the display hardware
        /// </summary>
        /// <param name="value">int storing feature value</param>
        /// <returns>True if set successfully</returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only a boxed int passes; other numeric types are rejected.
            if (value is not int)
            {
                return false;
            }

            var deviceId = _device.GetDeviceId();
            var newValue = (int)value;

            // Out-of-range tilt is refused before any camera call.
            if (IsValidValue(newValue))
            {
                return _device.GetDisplayControlsV2().CameraHandler.SetTiltStatus(deviceId, newValue);
            }

            return false;
        }

        /// <summary>
        /// Set value of the setting
        /// </summary>
        /// <param name="newValue">object storing new value of the setting</param>
        /// <returns>True is save successfully</returns>
        public override bool SetValue(object newValue)
        {
            // Hardware first, cache second: a failed write leaves the cached value unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        /// <summary>
        /// Get value of the setting
        /// </summary>
        /// <returns>Value of the setting</returns>
        public override object GetValue()
        {
            // Cached value only; the camera is not queried.
            return GetValueLocal();
        }
    }

}
