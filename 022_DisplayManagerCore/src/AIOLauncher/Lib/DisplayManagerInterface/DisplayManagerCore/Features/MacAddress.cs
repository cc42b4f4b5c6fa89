/*
 * Exposes the monitor's MAC address as a read-only string feature, read once in the constructor.
 * Every set and display-read method returns false, so the stored value never changes after
 * construction.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;

namespace DisplayManagerCore.Features
{
    public class MacAddress : StringFeatureDefinition
    {
        IFeatureDevice _device;

        public MacAddress(IFeatureDevice device)
            : base(Defines.FeatureName.MacAddress, Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.MacAddress))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = true;

            // Retrieve the Mac Address from the device if possible and set it to the feature value.
            if (_device.GetDisplayControlsV2().GetMACAddress(_device.GetDeviceId(), out string value) != VCPErrorCode.Success)
            {
                // A failed read returns before IsSupported is set and before Initialize runs.
                return;
            }
            // Support depends on SetValueLocal accepting the returned string.
            IsSupported = SetValueLocal(value);
            // Runs only after a successful read, and after IsSupported has been assigned.
            Initialize();
		}

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool SetValue(object newValue)
        {
            // We can't set this feature value.
            return false;
        }

        public override object GetValue() => GetValueLocal();

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            // There is no live refresh, so callers must use GetValue for the cached address.
            return false;
        }
    }
}
