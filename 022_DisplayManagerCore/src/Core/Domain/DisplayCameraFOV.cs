/*
 * Exposes a camera's field-of-view setting as a string-valued enum feature. The constructor fills
 * the list of allowed strings, asks the camera handler whether FOV is supported, and if so caches
 * the current mode locally. Hardware reads and writes go through the handler's FOVType value,
 * which CameraFeatureValuesDefines converts to and from its string form. SetValue writes to the
 * hardware before updating the cache, and GetValue answers from the cache only.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using System.Collections.Generic;


namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraFOV : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor for Camera FeatureDefinition
        /// </summary>
        public DisplayCameraFOV(IFeatureDevice device) : base(
            CameraFeatureName.CameraFOV,
            CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraFOV)
            )
        {

            // Checked first because Initialize and every hardware method dereference _device.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // Runs before the support check, so the allowed values are filled even on cameras
            // where the feature stays hidden.
            Initialize();

            var deviceId = _device.GetDeviceId();
            var displayControls = _device.GetDisplayControlsV2();
            var cameraHandler = displayControls.CameraHandler;

            IsSupported = cameraHandler.IsFOVSupported(deviceId);

            // Visibility is tied to support only here, at construction.
            IsVisible = IsSupported;

            if (!IsSupported)
            {
                Log.Information("Feature Display Camera FOV" +
                                " is not supported on camera: " + deviceId + ". Feature will not be visible.");
                return;
            }

            // If this read fails, the feature stays supported and visible, but the constructor
            // caches no value.
            if (!GetFeatureValueFromDisplay(out var value))
            {
                Log.Error("Failed to get initial value for Display Camera FOV" +
                          " on camera: " + deviceId + ".");
                return;
            }
            SetValueLocal(value as string);
        }

        /// <summary>
        /// Initializes the data values for the feature
        /// </summary>
        public override void Initialize()
        {
            var displayControls = _device.GetDisplayControlsV2();
            var deviceId = _device.GetDeviceId();

            var supportedFeatures = displayControls.GetSupportedFeatures(deviceId);

            var supportedValues = new List<string>();
            // Every string in the FOVTypeToString table is allowed, whatever modes this particular
            // camera offers.
            foreach (var value in CameraFeatureValuesDefines.FOVTypeValues.FOVTypeToString.Values)
            {
                supportedValues.Add(value);
            }
            UpdatePossibleValues(supportedValues);
        }

        /// <summary>
        /// Dispose of resources used by FeatureDefinition
        /// </summary>
        public override void Dispose()
        {
            // After this, the hardware methods cannot be used, because they dereference _device.
            _device = null;

            IsSupported = false;

            base.Dispose();
        }

        /// <summary>
        /// Get the feature value from display hardware
        /// </summary>
        /// <param name="value">string storing feature value</param>
        /// <returns>True if get successfully</returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = string.Empty;
            var deviceId = _device.GetDeviceId();

            // This starting value is passed by ref; on success the result is whatever the handler
            // leaves in it.
            FOVType type = FOVType.Narrow;
            var displayControls = _device.GetDisplayControlsV2();

            var cameraHandler = displayControls.CameraHandler;

            if (!cameraHandler.GetFOVValue(deviceId, ref type))
            {
                return false;
            }
            string feature = String.Empty;

            // Converts the enum to its display string. If that fails, the method also returns
            // false and value stays an empty string.
            if (!CameraFeatureValuesDefines.GetFOVTypeString((CameraFeatureName)Name, type, out feature))
            {
                return false;
            }

            value = feature;
            return true;
        }

        /// <summary>
        /// Sets the feature value to the display hardware
        /// </summary>
        /// <param name="value">string storing feature value</param>
        /// <returns>True if set successfully</returns> 
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Values the base class rejects are refused before any hardware call.
            if (!IsValidValue(value))
            {
                return false;
            }
            var deviceId = _device.GetDeviceId();

            var newValue = value as string;
            var fovTypeValue = CameraFeatureValuesDefines.GetFOVType((CameraFeatureName)Name, newValue);

            var displayControls = _device.GetDisplayControlsV2();

            var cameraHandler = displayControls.CameraHandler;

            // The returned property values are discarded; only the success flag is used.
            return cameraHandler.SetFOVValue(deviceId, fovTypeValue, out CameraPropertyValues propertyValues);
        }

        /// <summary>
        /// Set value of the setting
        /// </summary>
        /// <param name="newValue">object storing new value of the setting</param>
        /// <returns>True is save successfully</returns>
        public override bool SetValue(object newValue)
        {
            // Short-circuit: the cache changes only after the hardware accepts the value, so a
            // failed write leaves GetValue reporting the previous mode.
            return SetFeatureValueToDisplay(newValue)
                && SetValueLocal(newValue);
        }

        /// <summary>
        /// Get value of the setting
        /// </summary>
        /// <returns>Value of the setting</returns>
        public override object GetValue()
        {
            // Returns the cached value without reading the camera again.
            return GetValueLocal();
        }
    }

}
