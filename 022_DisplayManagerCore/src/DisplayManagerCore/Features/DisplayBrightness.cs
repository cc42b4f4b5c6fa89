/*
 * Exposes display brightness as an integer feature in the 0 to 100 range, read and written through
 * the device's display controls. Support comes from the supported-feature list, and the
 * constructor seeds the local value from the display. Setting brightness first switches auto
 * brightness off if it is on. It then writes to the display, refreshes the power consumption
 * feature from the display, and stores the value locally.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class DisplayBrightness : IntFeatureDefinition
    {
        private IFeatureDevice? _device;

        public DisplayBrightness(IFeatureDevice device) : base(FeatureName.Brightness, FeatureNameDefines.GetFeatureLabel(FeatureName.Brightness), 0, 100)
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

            // Any result other than success leaves value null and returns false.
            if (_device!.GetDisplayControlsV2().GetBrightness(_device.GetDeviceId(), out int currentValue) != VCPErrorCode.SET_CMD_SUCCESSFULLY) 
            { 
                return false; 
            }

            value = currentValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            var result = false;
            // Non-int or out-of-range values return false without contacting the display; for
            // example, 150 fails the 0 to 100 check.
            if (value is int intValue)
            {
                if (IsValidValue(intValue))
                {
                    result = _device!.GetDisplayControlsV2().SetBrightness(_device.GetDeviceId(), intValue) == VCPErrorCode.SET_CMD_SUCCESSFULLY;
                    if (result)
                    {
                        // After a successful write, the power consumption feature is re-read from
                        // the display and stored through its own SetValue; that outcome does not
                        // affect the returned result.
                        var featureDef = _device.GetFeatureDefinition(FeatureName.PowerConsumption);
                        if (featureDef is not null)
                        {
                            if(featureDef.GetFeatureValueFromDisplay(out var powerValue))
                            {
                                featureDef.SetValue(powerValue);
                            }
                        }
                    }
                }
            }

            return result;
        }

        public override bool SetValue(object? newValue)
        {
            var autoBrightness = _device!.GetFeatureDefinition(FeatureName.AutoBrightness);
            if (autoBrightness is not null)
            {
                // The cast assumes the auto brightness value is a non-null bool. Auto brightness
                // is switched off even if the later display write fails.
                if ((bool)autoBrightness.GetValue()!)
                {
                    autoBrightness.SetValue(false);
                }
            }
            // The local value is updated only if the display accepted the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
