/*
 * Wraps the display's black-stretch setting as an enum feature whose options are display strings.
 * Initialize finds this feature's master function among the device's supported features and turns
 * each advertised sub-function into its string. The feature is marked supported only when that
 * list is non-empty and the base class accepts it. The constructor then reads and caches the
 * current setting. SetValue writes to the display first. IsEnable looks at two other features on
 * the same device, HDR and ColorPreset, so the option is disabled while either of them blocks it.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;


namespace DisplayManagerCore.Features
{
    public class BlackStretch : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public BlackStretch(IFeatureDevice device)
            : base(FeatureName.BlackStretch,
                FeatureNameDefines.GetFeatureLabel(FeatureName.BlackStretch))
        {
            _device = device ?? throw new System.ArgumentNullException(nameof(device),
                "Feature Device cannot be null");
            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object? currentValue))
            {
                SetValueLocal(currentValue!);
            }
        }

        public override void Initialize()
        {
            // A null supported-features list or no matching entry leaves IsSupported false, and
            // the constructor then skips the initial read.
            var feature = _device.GetDisplayControlsV2()
                .GetSupportedFeatures(_device.GetDeviceId())
                ?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            var supportedValues = feature?.SubFeatures;
            if (supportedValues == null || supportedValues.Count == 0)
            {
                return;
            }

            var strSupportedValues = new System.Collections.Generic.List<string>();
            foreach (var value in supportedValues)
            {
                // Sub-functions without a string mapping are dropped, so the option list can be
                // shorter than what the display advertises.
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, value, out string strValue))
                {
                    strSupportedValues.Add(strValue);
                }
            }
            // If the base class rejects the list, the feature stays unsupported.
            if (!UpdatePossibleValues(strSupportedValues))
            {
                return;
            }
            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null!;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            value = string.Empty;
            if (_device.GetDisplayControlsV2().GetBlackStretch(_device.GetDeviceId(), out VCPSubFunction subFeature) != VCPErrorCode.SUCCESS)
            {
                return false;
            }
            // A successful read that reports INVALID_VALUE still returns true with an empty
            // string, so the constructor passes an empty value to SetValueLocal instead of
            // failing.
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
            if (!IsValidValue(value))
            {
                return false;
            }
            var strValue = value as string ?? string.Empty;
            // Maps the option string back to its sub-function. NONE means the string has no
            // mapping, and in that case nothing is sent.
            var vcpValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, strValue);
            if (vcpValue == VCPSubFunction.NONE)
            {
                return false;
            }
            return _device.GetDisplayControlsV2().SetBlackStretch(_device.GetDeviceId(), vcpValue) == VCPErrorCode.SUCCESS;
        }

        public override bool SetValue(object newValue)
        {
            // Short-circuit order matters here: the cached value changes only after the display
            // accepts the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }
        public override object? GetValue()
        {
            return GetValueLocal();
        }

        public override bool IsEnable => !ShouldBeDisabled();
        private bool ShouldBeDisabled()
        {
            // Disabled while HDR is set to HDR_MODE or while the current color preset falls in the
            // Calibrated category. If either feature is missing from the device, its check is
            // skipped.
            var hdrValue = _device.GetFeatureDefinition((object)FeatureName.HDR)?.GetValue() as string;
            if (hdrValue != null && FeatureValuesDefines.GetVCPSubFunction(FeatureName.HDR, hdrValue) == VCPSubFunction.HDR_MODE)
            {
                return true;
            }

            var colorPresetSettings = _device.GetFeatureDefinition((object)FeatureName.ColorPreset) as ColorPreset;
            if (colorPresetSettings?.GetColorPresetCategory() == ColorValues.ColorPresetCategory.Calibrated)
            {
                return true;
            }

            return false;
        }

    }
}
