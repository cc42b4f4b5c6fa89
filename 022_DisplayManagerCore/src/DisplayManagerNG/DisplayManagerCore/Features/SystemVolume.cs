using System;
using System.Linq;
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Defines System Volume Feature
    /// </summary>
    public class SystemVolume : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor of the class SystemVolume
        /// </summary>
        public SystemVolume(IFeatureDevice device)
            : base(FeatureName.SystemVolume, FeatureNameDefines.GetFeatureLabel(FeatureName.SystemVolume), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            if (IsSupported)
                if (GetFeatureValueFromDisplay(out object val))
                    SetValueLocal(val);
        }

        /// <summary>
        /// Initialize System Volume Feature
        /// </summary>
        public override void Initialize()
        {

            // Supported only when the display reports this feature's master function.
            if (_device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))
                is not IXVEVO.ExternalDisplayControl.Model.VCPMasterFeature systemVolumeMasterFeatureEntry)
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
        /// Get the Feature value from Display
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Stored as a boxed int, the same type SetValue caches.
            value = (int)_device.GetDisplayControlsV2().AudioHandler.GetMasterVolume();
            return true;
        }

        /// <summary>
        /// Set the value to display
        /// return true if displaysetting has valid data
        /// </summary>
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only int values passing IsValidValue reach the display; strings must go through
            // SetValue, which parses them.
            if (value is int intValue && IsValidValue(intValue))
            {
                _device.GetDisplayControlsV2().AudioHandler.SetMasterVolume(intValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set the value to display and local cache
        /// </summary>
        public override bool SetValue(object newValue)
        {
            if (newValue is not int intValue)
            {
                // "50" parses; "50.5" and null fail and are rejected.
                if (!int.TryParse(newValue as string, out intValue))
                    return false;
            }

            // The cache is updated only after the display write returns true.
            return SetFeatureValueToDisplay(intValue) && SetValueLocal(intValue);
        }

        /// <summary>
        /// Get the Current value from Display
        /// </summary>
        public override object GetValue() => GetValueLocal();
    }
}
