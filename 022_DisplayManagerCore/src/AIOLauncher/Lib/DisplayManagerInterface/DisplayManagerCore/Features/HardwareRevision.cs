/*
 * Exposes the monitor's hardware revision as a read-only string feature. The value is read once in
 * the constructor from the firmware section of the monitor info. Every set and display-read method
 * returns false, so the value never changes after construction.
 */
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;

namespace DisplayManagerCore.Features
{
    public class HardwareRevision : StringFeatureDefinition
    {
        IFeatureDevice _device;

        public HardwareRevision(IFeatureDevice device)
            : base(Defines.FeatureName.HardwareRevision, Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.HardwareRevision))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = true;

            // Retrieve the hardware revision from the device if possible and set it to the feature value.
            if (_device.GetDisplayControlsV2().MonitorHelperInstance?.GetMonitorInfo(_device.GetDeviceId(), out IXVEVO.ExternalDisplayControl.Model.MonitorInfo monitorInfo) != true)
            {
                // Reached when the monitor helper is null or GetMonitorInfo fails, which leaves
                // IsSupported unchanged.
                return;
            }
            // Support depends on SetValueLocal accepting the value. A missing FirmwareInfo hands
            // it null, and SetValueLocal decides whether that counts.
            IsSupported = SetValueLocal(monitorInfo?.FirmwareInfo?.HWRevision);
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

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            return false;
        }
    }
}
