/*
 * Wraps the display's conferencing mode as an enum feature of display strings. Initialize builds
 * the option list from the sub-functions the display advertises for this feature and sets
 * IsInitialized only if the base class accepts the list. The constructor copies that flag into
 * IsSupported before reading and caching the current mode. Every write runs the incoming value
 * through NormalizeValue, converts the result to a sub-function and sends it to the display. The
 * value is cached locally only when the display accepts it.
 */
using System;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;


namespace DisplayManagerCore.Features
{
    public class ConferencingMode : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public ConferencingMode(IFeatureDevice device)
            : base(FeatureName.ConferencingMode, FeatureNameDefines.GetFeatureLabel(FeatureName.ConferencingMode))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // Initialize sets only IsInitialized, so support is taken from that flag here.
            IsSupported = IsInitialized;
            if (IsSupported && GetFeatureValueFromDisplay(out object? currentValue))
            {
                SetValueLocal(currentValue!);
            }
        }

        public override void Initialize()
        {
            var feature = _device.GetDisplayControlsV2()
                .GetSupportedFeatures(_device.GetDeviceId())
                ?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            var supportedValues = feature?.SubFeatures;
            // Only a missing feature or a missing list stops here. An empty list still reaches
            // UpdatePossibleValues, and its result decides initialization.
            if (supportedValues == null)
            {
                return;
            }

            var strSupportedValues = new System.Collections.Generic.List<string>();
            foreach (var value in supportedValues)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, value, out string strValue))
                {
                    strSupportedValues.Add(strValue);
                }
            }

            if (!UpdatePossibleValues(strSupportedValues))
            {
                return;
            }

            IsInitialized = true;
        }

        public override void Dispose()
        {
            _device = null!;
            IsSupported = false;
            base.Dispose();
        }
        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            // Starts as null, so a successful read of INVALID_VALUE hands the constructor a null
            // value where the other features pass an empty string.
            value = null;
            if (_device.GetDisplayControlsV2().GetConferencingMode(
                _device.GetDeviceId(),
                out VCPSubFunction subFeature) != VCPErrorCode.SUCCESS)
            {
                return false;
            }
            if (subFeature == VCPSubFunction.INVALID_VALUE)
            {
                return true;
            }
            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeature, out string supportedValue))
            {
                return false;
            }
            value = supportedValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            // A null from NormalizeValue rejects the write before any conversion.
            var strValue = NormalizeValue(value as string);
            if (strValue == null)
            {
                return false;
            }
            // NONE means the string has no sub-function mapping, so nothing is sent.
            var vcpValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, strValue);
            if (vcpValue == VCPSubFunction.NONE)
            {
                return false;
            }
            return _device.GetDisplayControlsV2()
                .SetConferencingMode(_device.GetDeviceId(), vcpValue) == VCPErrorCode.SUCCESS;

        }
        public override bool SetValue(object newValue)
        {
            // The normalized string, not the raw argument, is both sent and cached, so the cache
            // holds the same text that was mapped for the display.
            var strValue = NormalizeValue(newValue as string);
            if (strValue == null)
            {
                return false;
            }
            // Short-circuit order means the cache changes only after the display accepts the mode.
            return SetFeatureValueToDisplay(strValue) && SetValueLocal(strValue);
        }
        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
