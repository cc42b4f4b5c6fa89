/*
 * Exposes the display's custom red gain as an integer feature constructed with a range of 0 to
 * 255. Initialize marks it supported when the display lists this feature's master function among
 * its supported features. The constructor then reads the gain through the color-preset control,
 * using CUSTOM_COLOR_RED, and caches it. SetValue sends a new gain first and updates the cache
 * only when the display reports success.
 */
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;
using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    public class CustomRed : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        public CustomRed(IFeatureDevice device)
            : base(FeatureName.CustomRed,
                FeatureNameDefines.GetFeatureLabel(FeatureName.CustomRed), 0, 255)
        {
            _device = device ?? throw new System.ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object? currentValue))
            {
                SetValueLocal(currentValue!);
            }
        }

        public override void Initialize()
        {
            var supportedFeatureDefinition = _device.GetDisplayControlsV2()
                .GetSupportedFeatures(_device.GetDeviceId())
                ?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            // No matching entry leaves IsSupported false, so the constructor skips the initial
            // read.
            if (supportedFeatureDefinition == null)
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
            value = null;
            if (_device.GetDisplayControlsV2().ColorPreset.GetRGBGainValue(
                _device.GetDeviceId(),
                VCPMasterFunction.CUSTOM_COLOR_RED,
                out int gain) != VCPErrorCode.SUCCESS)
            {
                return false;
            }
            // The gain is boxed as an int, which is the only type SetFeatureValueToDisplay
            // accepts.
            value = gain;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            // Only a boxed int that passes IsValidValue is sent. A string such as "128", a long,
            // or a value IsValidValue rejects is refused without contacting the display.
            if (value is int gain && IsValidValue(gain))
            {
                return _device.GetDisplayControlsV2().ColorPreset
                    .SetRGBGainValue(_device.GetDeviceId(), VCPMasterFunction.CUSTOM_COLOR_RED, gain) == VCPErrorCode.SUCCESS;
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // Cached only after the display accepts the new gain.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
