/*
 * Reports the display's current refresh rate as a list feature whose cached value can change
 * locally but is never written to the display. Support depends only on whether the first
 * GetFrequency read succeeds. Update lets callers replace the allowed values and then re-read the
 * rate.
 */
using DisplayManagerCore.Defines;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore.Features
{
    public class RefreshRate : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        public RefreshRate(IFeatureDevice device) : base(FeatureName.RefreshRate, FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // With no Initialize step, a failed first frequency read alone leaves the feature
            // unsupported, and no value is cached.
            IsSupported = GetFeatureValueFromDisplay(out var value);

            if (!IsSupported)
                return;

            SetValueLocal(value);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            if (!_device.GetDisplayControlsV2().GetFrequency(_device.GetDeviceId(), out var refreshRate))
            {
                value = null;
                return false;
            }

            value = refreshRate;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // The refresh rate is read-only on the display.
            return false;
        }

        public override bool SetValue(object newValue)
        {
            if (!IsValidValue(newValue))
                return false;

            // Only values that pass IsValidValue are cached, and nothing is sent to the display.
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public void Update(List<string> possibleValues)
        {
            // The re-read goes ahead whatever UpdatePossibleValues returns. The new rate is stored
            // through SetValue, so it must pass IsValidValue after the new list has been applied.
            UpdatePossibleValues(possibleValues);
            if (GetFeatureValueFromDisplay(out var newValue))
                SetValue(newValue);
        }
    }
}
