using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;
using System.Collections.Generic;
using static DisplayManagerCore.Defines.FeatureNameDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Command feature: GetValue is null and SetValue always fails. Only SetFeatureValueToDisplay
    /// sends the reset command.
    /// </summary>
    public class NewControlValue : EnumFeatureDefinition
    {
        readonly IFeatureDevice _device;
        /// <summary>
        /// Raw number written with the command, not the VCPSubFunction enum.
        /// </summary>
        private readonly int NoNewControlValue = 1;

        public NewControlValue(IFeatureDevice device)
           : base(Defines.FeatureName.NewControlValue, GetFeatureLabel(Defines.FeatureName.NewControlValue))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
        }

        // Get current NewControlValue
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Initialize the value as a default value in case we fail to get the feature value from the display
            VCPSubFunction initialValue = VCPSubFunction.NotSupported;
            // The value is a VCPSubFunction, not a string, although this is an enum feature. The
            // return is the helper's own success flag.
            bool boolValue = _device.GetDisplayControlsV2().MonitorHelperInstance.GetNonContinuousVCPFeatureValue(_device.GetDeviceId(), VCPMasterFunction.NewControlValue, out initialValue);
            value = initialValue;
            return boolValue;
        }

        public override object GetValue() => null;

        public override void Initialize()
        {
            // Check if NewControlValue feature is supported
            if (_device.GetDisplayControlsV2().IsFeatureSupported(_device.GetDeviceId(), VCPMasterFunction.NewControlValue))
            {
                // Possible values are the subfunctions supported by the feature
                List<string> possibleValues = new List<string>
                {
                    VCPSubFunction.NotSupported.ToString(),
                    // NewControlValue commands
                    VCPSubFunction.NoNewControlValue.ToString(),
                    VCPSubFunction.MessageControlValues.ToString()
                };
                // This fixed list is used regardless of what the display reports, and the result
                // is ignored.
                UpdatePossibleValues(possibleValues);

                IsSupported = true;
            }
        }

        // Send "No New Control Value" command to support retrieval of control settings another 
        // time if they have been changed by push buttons directly on the display unit
        public override bool SetFeatureValueToDisplay(object value)
        {
            // If the value provided is not a valid one, return false.
            if (!(value is VCPSubFunction))
            {
                // Only the type is checked. The content of value is ignored and NoNewControlValue
                // is always sent.
                return false;
            }

            // Send NewControlValue command (0x01) to the display to "clean" it up and let to get the
            // new values for User Brightness and Contrast
            return _device.GetDisplayControlsV2().MonitorHelperInstance.SetContinuousVCPFeatureValue(VCPMasterFunction.NewControlValue, _device.GetDeviceId(),
                NoNewControlValue);
        }

        public override bool SetValue(object newValue)
        {
            // We return false since SetValue should not be used.
            return false;
        }
    }
}
