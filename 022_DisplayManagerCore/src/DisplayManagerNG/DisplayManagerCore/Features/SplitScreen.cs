/*
 * Exposes the monitor's split-screen mode as a hidden enum feature. Initialize asks the display
 * for its supported modes, keeps those that have a string mapping as the possible values, and only
 * then marks the feature supported; the constructor then reads the current mode into the local
 * cache. Reads translate the display's sub-function into its string, and writes translate the
 * string back. SetValue declines every change, so only a direct SetFeatureValueToDisplay call
 * reaches the monitor.
 */
using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;


namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Class defines feature SplitScreen
    /// </summary>
    public class SplitScreen : EnumFeatureDefinition
    {
        /// <summary>
        /// Cleared by Dispose.
        /// </summary>
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor of the class
        /// </summary>
        /// <param name="device">display device</param>
        public SplitScreen(IFeatureDevice device)
            : base(FeatureName.SplitScreen, FeatureNameDefines.GetFeatureLabel(FeatureName.SplitScreen))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // Marked invisible regardless of whether the display supports it.
            IsVisible = false;
            Initialize();
            if (IsSupported) 
            {
                // A null value means split screen is off; in that case the cache is left as it
                // was.
                if (GetFeatureValueFromDisplay(out object val) && val != null)
                {
                    SetValueLocal(val);
                }
            }
        }

        /// <summary>
        ///	Initialize the Feature
        /// </summary>
        public override void Initialize()
        {
            // A failed call, a null list or an empty list leaves IsSupported false.
            if (_device.GetDisplayControlsV2().GetSupportedSplitScreenModes(_device.GetDeviceId(), out List<VCPSubFunction> supportedSSModes) != VCPErrorCode.Success
            || supportedSSModes == null
            || supportedSSModes.Count == 0)
            {
                return;
            }

            List<string> supportedSubFunction = new List<string>();
            foreach (VCPSubFunction subFunction in supportedSSModes)
            {
                // Modes without a string mapping are dropped from the possible values.
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFunction, out string subFunctionVal))
                    supportedSubFunction.Add(subFunctionVal);
            }

            // If UpdatePossibleValues rejects the list, the feature stays unsupported.
            if (!UpdatePossibleValues(supportedSubFunction))
                return;

            IsSupported = true;
        }

        /// <summary>
        /// Clear the resources allocated to the object
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
        }

        /// <summary>
        /// get the value of feature from the display 
        /// </summary>
        /// <returns>true/false</returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            if (_device.GetDisplayControlsV2().GetCurrentSplitScreenMode(_device.GetDeviceId(), out VCPSubFunction mode) != VCPErrorCode.Success)
            {
                return false;
            }

            // The inactive state counts as a successful read with a null value, not as a failure.
            if (mode == VCPSubFunction.SplitScreenNotActiveValue)
            {
                return true;
            }

            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, mode, out string splitScreenMode))
                return false;

            value = splitScreenMode;
            return true;
        }

        /// <summary>
        /// Set the value to the display
        /// </summary>
        /// <returns>true if sucess else false</returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
                return false;

            // Input has already passed IsValidValue; anything that is not a string falls back to
            // an empty string before mapping.
            string val = value as string ?? string.Empty; 
            VCPSubFunction subFunctionValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, val);
            // Strings without a sub-function mapping are refused before any display call.
            if (subFunctionValue == VCPSubFunction.Invalid)
                return false;

            return _device.GetDisplayControlsV2().SetSplitScreenMode(_device.GetDeviceId(), subFunctionValue) == VCPErrorCode.Success;
        }

        /// <summary>
        /// Set the value to display and local cache
        /// </summary>
        public override bool SetValue(object newValue) => false;

        /// <summary>
        /// Get the current selected value from the feature settings
        /// </summary>
        public override object GetValue() => GetValueLocal();
    }
}
