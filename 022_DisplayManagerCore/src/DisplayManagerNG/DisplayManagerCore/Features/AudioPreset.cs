using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Defines the Audio Preset feature: the sound mode of the display's speakers
    /// </summary>
    public class AudioPreset : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor of the class AudioPreset
        /// </summary>
        public AudioPreset(IFeatureDevice device)
            : base(FeatureName.AudioPreset, FeatureNameDefines.GetFeatureLabel(FeatureName.AudioPreset))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object val))
            {
                SetValueLocal(val);
            }
        }

        /// <summary>
        /// Initialize the Audio Preset feature with the presets the display supports
        /// </summary>
        public override void Initialize()
        {
            var subFunctions = _device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))?.SubFeatures;
            if (subFunctions == null)
            {
                return;
            }

            List<string> possibleValues = new List<string>();
            foreach (VCPSubFunction subFunction in subFunctions)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFunction, out string label))
                {
                    possibleValues.Add(label);
                }
            }

            if (!UpdatePossibleValues(possibleValues))
            {
                return;
            }

            IsSupported = true;
        }

        /// <summary>
        /// clears the memory allocated to the object
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        /// <summary>
        /// Get the feature value from Display
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            var monitorHelper = _device.GetDisplayControlsV2().MonitorHelperInstance;
            if (monitorHelper == null || !monitorHelper.GetNonContinuousVCPFeatureValue(_device.GetDeviceId(), FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), out VCPSubFunction preset))
            {
                return false;
            }

            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, preset, out string label))
            {
                return false;
            }

            value = label;
            return true;
        }

        /// <summary>
        /// Set the value to display
        /// </summary>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            VCPSubFunction preset = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, value as string ?? string.Empty);
            if (preset == VCPSubFunction.NONE)
            {
                return false;
            }

            return _device.GetDisplayControlsV2().MonitorHelperInstance?.SetContinuousVCPFeatureValue(FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name), _device.GetDeviceId(), (int)preset) == true;
        }

        /// <summary>
        /// Set the value to display and local cache
        /// </summary>
        public override bool SetValue(object newValue)
        {
            var preset = NormalizeValue(newValue as string ?? string.Empty);
            return preset != null && SetFeatureValueToDisplay(preset) && SetValueLocal(preset);
        }

        /// <summary>
        /// Get the Current value from Display
        /// </summary>
        public override object GetValue() => GetValueLocal();
    }
}
