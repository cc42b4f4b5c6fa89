/*
 * Exposes display sharpness as an integer feature. Its range comes from the number of sub-features
 * the display reports for this feature's master function, replacing the 0 to 7 passed to the base.
 * Values are read and written through the device's display controls. The local copy is updated
 * only after a successful display write.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;
using Serilog;
using System;

namespace DisplayManagerCore.Features
{
    public class DisplaySharpness : IntFeatureDefinition
    {
        private IFeatureDevice? _device;

        public DisplaySharpness(IFeatureDevice device) : base(FeatureName.Sharpness, FeatureNameDefines.GetFeatureLabel(FeatureName.Sharpness), 0, 7)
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
            // A null feature list, no matching master entry, or a null sub-feature list all yield
            // null here.
            var tmp = _device!.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))?.SubFeatures;
            if (tmp is null || tmp.Count == 0)
            {
                return;
            }

            // The range becomes 1 to the sub-feature count with step 1; for example, 5
            // sub-features give 1 to 5. If UpdateRange rejects it, the feature stays unsupported.
            if (!UpdateRange(1, tmp.Count, 1))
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
            // Exceptions from the read are logged and reported as a failed read instead of
            // reaching the caller.
            try
            {
                if (_device!.GetDisplayControlsV2().GetSharpness(_device.GetDeviceId(), out int currentValue) != VCPErrorCode.SET_CMD_SUCCESSFULLY)
                {
                    return false;
                }
                
                value = currentValue;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error getting sharpness value: " + ex.Message);
            }
            
            return false;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            if (value is int intValue)
            {
                // Values are checked against the current range before any command is sent.
                if (IsValidValue(intValue))
                {
                    return _device!.GetDisplayControlsV2().SetSharpness(_device.GetDeviceId(), intValue) == VCPErrorCode.SET_CMD_SUCCESSFULLY;
                }
            }
            return false;
        }

        public override bool SetValue(object? newValue)
        {
            // The local value changes only if the display accepted the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
