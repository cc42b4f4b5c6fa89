/*
 * Exposes display contrast as an integer feature in the 0 to 100 range. Support is taken from the
 * supported-feature list, and the initial local value is read from the display. SetValue writes to
 * the display before storing locally. IsEnable is recomputed on every read from the current values
 * of the DynamicContrast and ColorPreset features on the same device.
 */
using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    public class DisplayContrast : IntFeatureDefinition
    {
        private IFeatureDevice? _device;

        public DisplayContrast(IFeatureDevice device) : base(FeatureName.Contrast, FeatureNameDefines.GetFeatureLabel(FeatureName.Contrast), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported)
            {
                if (GetFeatureValueFromDisplay(out var value))
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            // A null supported-feature list, or no entry with a matching master function, returns
            // without setting IsSupported.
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

            // Any return code other than success leaves value null and reports a failed read.
            if (_device!.GetDisplayControlsV2().GetContrast(_device.GetDeviceId(), out int currentValue) != IXVEVO.ExternalDisplayControl.Enumerations.VCPErrorCode.SET_CMD_SUCCESSFULLY) 
            {
                return false; 
            }
            
            value = currentValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            // Only an int inside the configured range reaches the display; anything else returns
            // false.
            if (value is int intValue)
            {
                if (IsValidValue(intValue))
                {
                    return _device!.GetDisplayControlsV2().SetContrast(_device.GetDeviceId(), intValue) == IXVEVO.ExternalDisplayControl.Enumerations.VCPErrorCode.SET_CMD_SUCCESSFULLY;
                }
            }
            return false;
        }

        public override bool SetValue(object? newValue)
        {
            // The local copy is stored only when the display write reports success.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }

        // Purpose of this is to override base enable flag, because we might change
        // feature current value based on other feature current value.
        public override bool IsEnable => !ShouldBeDisabled();

        private bool ShouldBeDisabled()
        {
            // A missing DynamicContrast feature or a non-bool value counts as false, so on its own
            // it does not disable contrast.
            object? dynamicContrastRawValue = _device!.GetFeatureDefinition(FeatureName.DynamicContrast)?.GetValue();
            var dynamicContrastValue = dynamicContrastRawValue is bool dynamicContrastValid ? dynamicContrastValid : false;
            // this features should disable if Dynamic Contrast feature is enable.
            if (dynamicContrastValue)
            {
                return true;
            }

            // this features should disable if color preset feature current value is Calibrated.
            if (_device!.GetFeatureDefinition(FeatureName.ColorPreset) is ColorPreset colorFeature)
            {
                if (colorFeature.GetColorPresetCategory() == ColorValues.ColorPresetCategory.Calibrated)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
