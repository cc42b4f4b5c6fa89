/*
 * Exposes the monitor's persistent USB-C input state as an on/off feature mapped to the
 * OnOffStatus ON and OFF values. Initialize reads the state once and caches it. Writes reach the
 * display first and update the local value only when the display accepts them. The feature reports
 * itself disabled while the AutoSwitchInputSource feature holds false.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;
using static DisplayManagerCore.Defines.FeatureNameDefines;

namespace DisplayManagerCore.Features
{
    public class PersistentUSBCInputState : BoolFeatureDefinition
    {
        IFeatureDevice _device;

        public PersistentUSBCInputState(IFeatureDevice device)
            : base(Defines.FeatureName.PersistentUSBCInputState, GetFeatureLabel(Defines.FeatureName.PersistentUSBCInputState), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
        }

        public override void Initialize()
        {
            VCPErrorCode resultCode = _device.GetDisplayControlsV2().GetPersistentUSBCInputState(_device.GetDeviceId(), out OnOffStatus onOffStatus);
            // NotSupported still marks the feature as supported, but no local value is stored, so
            // the cached value stays at its initial state.
            if (resultCode == VCPErrorCode.Success || resultCode == VCPErrorCode.NotSupported)
            {
                IsSupported = true;
                if (resultCode == VCPErrorCode.Success)
                {
                    bool currentValue = onOffStatus == OnOffStatus.ON;
                    SetValueLocal(currentValue);
                }
            }
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            // Call the device to retrieve the feature's current value from it
            VCPErrorCode result = _device.GetDisplayControlsV2().GetPersistentUSBCInputState(_device.GetDeviceId(), out OnOffStatus subFunction);
            switch (result)
            {
                case VCPErrorCode.Success:
                case VCPErrorCode.NotSupported:
                    // NotSupported reports success with value left null, so callers must expect a
                    // null value on true.
                    if (result == VCPErrorCode.NotSupported)
                    {
                        return true;
                    }
                    
                    bool boolValue = subFunction == OnOffStatus.ON;
                    value = boolValue;
                    return true;
            }
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // First, verify if the value is a valid bool.
            if (!IsValidValue(value))
            {
                return false;
            }

            // Convert bool to OnOffStatus
            bool boolValue = value is bool flag && flag;
            // Only an actual true maps to ON. Any other value that got past IsValidValue becomes
            // OFF.
            OnOffStatus onOffStatus = boolValue ? OnOffStatus.ON : OnOffStatus.OFF;

            // Apply the new value to the Feature
            return _device.GetDisplayControlsV2().SetPersistentUSBCInputState(_device.GetDeviceId(), onOffStatus) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // A failed display write leaves the local value untouched.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue() => GetValueLocal();

        // Value persistent is disabled when Auto Switch Input Source is OFF
        public override bool IsEnable => !ShouldBeDisabled();
        
        /// <summary>
        /// Disabled only when AutoSwitchInputSource exists and its value is the bool false. A
        /// missing feature or a null or non-bool value leaves this feature enabled.
        /// </summary>
        private bool ShouldBeDisabled()
        {
            var autoSwitchInputSource = _device.GetFeatureDefinition(Defines.FeatureName.AutoSwitchInputSource);
            var autoSwitchValue = autoSwitchInputSource?.GetValue();
            
            if (autoSwitchValue is bool autoSwitchEnabled && !autoSwitchEnabled)
            {
                return true;
            }
            return false;
        }
    }
}
