using System;
using System.Linq;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Defines System Mute Feature
    /// </summary>
    public class SystemMute : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        ///  Constructor of class SystemMute
        /// </summary>
        public SystemMute(IFeatureDevice device)
            : base(FeatureName.SystemMute, FeatureNameDefines.GetFeatureLabel(FeatureName.SystemMute), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            if (IsSupported)
                if (GetFeatureValueFromDisplay(out object val))
                    SetValueLocal(val);
        }

        /// <summary>
        /// initialize the System Mute feature
        /// </summary>
        public override void Initialize()
        {
            // Support is tied to the SystemVolume master feature, not a SystemMute one.
            if (_device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction(FeatureName.SystemVolume))
                is not VCPMasterFeature systemVolumeMasterFeatureEntry)
                return;

            IsSupported = true;
        }

        /// <summary>
        /// clears the memory allocated to the object
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        /// <summary>
        /// Get the feature value from Display
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Always reports success; nothing here catches errors from AudioHandler.
            value = _device.GetDisplayControlsV2().AudioHandler.GetMasterVolumeMute();
            return true;
        } 

        /// <summary>
        /// set the value to display
        /// </summary>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            // A valid value that is not a bool falls through as false (unmuted).
            var input = false;
            if (value is bool)
            {
                input = (bool)value;
            }
            // true gives 1 & 0x0001 = 1, so mute is true; false gives 0, so mute is false.
            var mute = 0 != (0x0001 & (input ? 1 : 0)) ? true : false;
            _device.GetDisplayControlsV2().AudioHandler.SetMasterVolumeMute(mute);
            return true;
        }

        /// <summary>
        /// set the value to display and local cache
        /// </summary>
        public override bool SetValue(object newValue)
        {
            // Accepts a bool or its string form, case-insensitive. Anything else, including null,
            // is rejected.
            if (newValue is not bool boolValue)
            {
                if (!bool.TryParse(newValue as string, out boolValue))
                    return false;
            }

            // The cache is updated only after the display write returns true.
            return SetFeatureValueToDisplay(boolValue) && SetValueLocal(boolValue);
        }

        /// <summary>
        /// Get the Current value from display
        /// </summary>
        public override object GetValue() => GetValueLocal();
    }
}
