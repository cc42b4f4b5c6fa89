/*
 * Exposes the display's backlight usage hours as a read-only string feature. The constructor
 * checks support by querying the hour count once in Initialize, then reads it again and caches it
 * as text through SetValueLocal. SetValue and GetValue only touch the cached value, and writes to
 * the display are always refused. The cached count changes only when the display is read again.
 */
using System;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class BacklightHours : StringFeatureDefinition
    {
        private IFeatureDevice _device;

        public BacklightHours(IFeatureDevice device)
            : base(FeatureName.BacklightHours,
                FeatureNameDefines.GetFeatureLabel(FeatureName.BacklightHours))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = true;
            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object? currentValue))
            {
                SetValueLocal(currentValue!);
            }
        }

        public override void Initialize()
        {
            // Support depends only on whether the read succeeds. The hour count returned here is
            // discarded and read again by the constructor.
            IsSupported = _device.GetDisplayControlsV2().GetBackLightHours(_device.GetDeviceId(), out int value) == VCPErrorCode.SUCCESS;
        }

        public override void Dispose()
        {
            _device = null!;
            IsSupported = false;
            base.Dispose();
        }
        public override bool IsValidValue(object newValue)
        {
            string? value = newValue as string;
            return value != null && !string.IsNullOrEmpty(value);
        }
        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            value = string.Empty;
            if (_device.GetDisplayControlsV2()
                .GetBackLightHours(_device.GetDeviceId(), out int hours) != VCPErrorCode.SUCCESS)
            {
                return false;
            }
            // For example, a reading of 1234 hours is stored as the string "1234".
            value = hours.ToString();
            return true;
        }
        public override bool SetFeatureValueToDisplay(object? value)
        {
            // Always refuses, which matches IsReadOnly being set in the constructor.
            return false;
        }

        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
        }
        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
