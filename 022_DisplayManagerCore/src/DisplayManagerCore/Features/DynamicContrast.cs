/*
 * Exposes dynamic contrast as a boolean feature, mapping between booleans and display
 * sub-functions through FeatureValuesDefines in both directions. Support comes from the
 * supported-feature list, and the constructor seeds the local value from the display. IsEnable is
 * recomputed on every read from the HDR, AutoBrightness and ColorPreset features on the same
 * device, so it follows changes in their values.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class DynamicContrast : BoolFeatureDefinition
    {
        private IFeatureDevice? _device;

        public DynamicContrast(IFeatureDevice device) : base(FeatureName.DynamicContrast, FeatureNameDefines.GetFeatureLabel(FeatureName.DynamicContrast), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported) 
            {
                // A loading status counts as a successful read with a null value, and that null is
                // what SetValueLocal receives here.
                if (GetFeatureValueFromDisplay(out var value))
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            if (_device!.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name)) is null)
            {
                return;
            }

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            value = null;
            // Non-success return codes give false with a null value.
            if (_device!.GetDisplayControlsV2().GetDynamicContrast(_device.GetDeviceId(), out VCPSubFunction vcp) != VCPErrorCode.SET_CMD_SUCCESSFULLY)
            {
                return false;
            }

            // If it's currently "Loading...", report success without a value
            if (vcp == VCPSubFunction.NVCPCODE_STATUS_LOADING)
            {
                return true;
            }

            // A sub-function that the mapping cannot turn into a bool gives false.
            if (!FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, vcp, out var currentValue))
            {
                return false;
            }

            value = currentValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // Non-bool values fall back to false once validation has passed.
            var enableValue = value is bool boolValue ? boolValue : false;
            VCPSubFunction vcpValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, enableValue);
            // A -1 mapping result stops the write before the display is contacted.
            if ((int)vcpValue == -1)
            {
                return false;
            }

            return _device!.GetDisplayControlsV2().SetDynamicContrast(_device.GetDeviceId(), vcpValue) == VCPErrorCode.SET_CMD_SUCCESSFULLY;
        }

        public override bool SetValue(object? newValue)
        {
            // The local value changes only after the display accepted the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }

        // The purpose of this is to override Base Enable flag, because we might change
        // feature current enable status based on other feature current value.
        public override bool IsEnable => !ShouldBeDisabled();

        private bool ShouldBeDisabled()
        {
            // Lists the four color preset sub-functions under which dynamic contrast is disabled.
            bool ShouldDisableDynamicContrast(VCPSubFunction value)
            {
                return value == VCPSubFunction.NVCPCODE_STATUS_BAL_SRGB ||
                               value == VCPSubFunction.NVCPCODE_COLOR_ADOBE_SRGB_MODE ||
                               value == VCPSubFunction.NVCPCODE_STATUS_SYN_TEAM_MODE ||
                               value == VCPSubFunction.NVCPCODE_TIME_SHIFTING;
            }

            // this features should disable if HDR feature current value is HDR1000.
            var hdrValue = _device!.GetFeatureDefinition(FeatureName.HDR)?.GetValue() as string;
            // A missing HDR feature or a non-string value skips this check; otherwise the string
            // is mapped back to a sub-function for the comparison.
            if (hdrValue is not null)
            {
                if (FeatureValuesDefines.GetVCPSubFunction(FeatureName.HDR, hdrValue) == VCPSubFunction.NVCPCODE_STATUS_HDR_1000)
                {
                    // HDR 1000
                    return true;
                }
            }

            // this features should disable if Auto Brightness feature is enable.
            if (_device!.GetFeatureDefinition(FeatureName.AutoBrightness)?.GetValue() as bool? == true)
            {
                return true;
            }

            // this features should disable if color preset feature current value is one of the listed presets or Calibrated.
            if (_device!.GetFeatureDefinition(FeatureName.ColorPreset) is ColorPreset colorFeature)
            {
                // Either condition is enough. For example, a preset whose sub-function is
                // NVCPCODE_TIME_SHIFTING disables the feature whatever its category.
                if (ShouldDisableDynamicContrast(colorFeature.GetVCPSubFunction()) || colorFeature.GetColorPresetCategory() == ColorValues.ColorPresetCategory.Calibrated)
                {
                    return true;
                }
            }

            // Reached only when none of the HDR, auto brightness or color preset conditions hold,
            // so the feature stays enabled.
            return false;
        }
    }
}
