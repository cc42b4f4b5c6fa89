using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents a USB-C Configuration feature for a display device
    /// </summary>
    public class UsbcConfigurationStatus : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Display string to VCP sub-function. Filled by Initialize, then used both to validate
        /// reads and to translate writes.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _usbcConfigMappings;

        /// <summary>
        /// Constructor of UsbcConfigurationStatus
        /// </summary>
        /// <param name="device">The display device implementing IFeatureDevice</param>
        public UsbcConfigurationStatus(IFeatureDevice device)
            : base(FeatureName.UsbcConfigurationStatus, FeatureNameDefines.GetFeatureLabel(FeatureName.UsbcConfigurationStatus))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // Must exist before Initialize runs, since Initialize fills it.
            _usbcConfigMappings = new Dictionary<string, VCPSubFunction>();
            Initialize();
            if (IsSupported) 
            {
                if (GetFeatureValueFromDisplay(out object val))
                {
                    SetValueLocal(val);
                }
            }
        }

        /// <summary>
        /// Initialize the USB-C Configuration Feature
        /// </summary>
        public override void Initialize()
        {
            // Unsupported unless the display lists this master feature with a non-empty
            // sub-feature list.
            if (_device.GetDisplayControlsV2()
                .GetSupportedFeatures(_device.GetDeviceId())
                ?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))
                is not IXVEVO.ExternalDisplayControl.Model.VCPMasterFeature usbcConfigMasterFeatureEntry
                || usbcConfigMasterFeatureEntry.SubFeatures is not List<VCPSubFunction> supportedSubFeatures
                || supportedSubFeatures.Count == 0)
            {
                return;
            }

            foreach (VCPSubFunction subfeature in supportedSubFeatures)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.UsbcConfigurationStatus, subfeature, out string str)
                    && !string.IsNullOrEmpty(str))
                {
                    // Indexer rather than Add, so two sub-functions with the same string do not
                    // throw. The later one wins and is the one written.
                    _usbcConfigMappings[str] = subfeature;
                }
            }

            // The possible values are exactly the mapped strings, so IsValidValue and the mapping
            // agree.
            if (!UpdatePossibleValues(_usbcConfigMappings.Keys.ToList()))
            {
                return;
            }

            IsSupported = true;
        }

        /// <summary>
        /// Clear the resources allocated to the object
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            // The mapping is dropped, so the feature must not be read or written after Dispose.
            _usbcConfigMappings.Clear();
            _usbcConfigMappings = null;
            base.Dispose();
        }

        /// <summary>
        /// Get the feature value from the display
        /// </summary>
        /// <param name="value">Output parameter to receive the value</param>
        /// <returns>True if successful else false</returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Remains an empty string on every failure path.
            value = string.Empty;
            // Short-circuits on a failed query, a reader error, an unmapped or empty string, or a
            // string not among the supported modes. The last term assigns value and is always
            // true, so value is set only when every earlier check passed.
            return _device.GetDisplayControlsV2().GetUSBCConfiguration(_device.GetDeviceId(), out VCPSubFunction usbcConfigSubFunction) == VCPErrorCode.Success 
                && (usbcConfigSubFunction is not VCPSubFunction.UsbcConfigurationStatusReaderError)
                && FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.UsbcConfigurationStatus, usbcConfigSubFunction, out string stringValue)
                && !string.IsNullOrEmpty(stringValue) && _usbcConfigMappings.ContainsKey(stringValue)
                && (value = stringValue) == stringValue;
        }

        /// <summary>
        /// Set the feature value to display
        /// </summary>
        /// <param name="value">The value to set</param>
        /// <returns>true if success else false</returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            var val = value as string ?? string.Empty;
            // Only strings the display reported in Initialize can be translated and written.
            if (!_usbcConfigMappings.TryGetValue(val, out VCPSubFunction subFunctionValue))
            {
                return false;
            }
            return _device.GetDisplayControlsV2().SetUSBCConfiguration(_device.GetDeviceId(), subFunctionValue) == VCPErrorCode.Success;
        }

        /// <summary>
        /// Set the value to display and local cache
        /// </summary>
        public override bool SetValue(object newValue) => SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);

        /// <summary>
        /// Get the Current value from Display
        /// </summary>
        public override object GetValue() => GetValueLocal();
    }
}
