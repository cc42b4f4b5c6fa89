/*
 * Presents the display's power consumption as a read-only text feature. Support depends only on
 * the device listing this feature's master code. When supported, the constructor reads the current
 * value once and caches it. Writes never reach the display and SetValue only updates the cache. A
 * failed or throwing read yields an empty string and false.
 */
using DisplayManagerCore.Defines;
using Serilog;
using System;
using System.Linq;

namespace DisplayManagerCore.Features
{
    public class PowerConsumption : StringFeatureDefinition
    {
        private IFeatureDevice _device;

        public PowerConsumption(IFeatureDevice device) : base(FeatureName.PowerConsumption, FeatureNameDefines.GetFeatureLabel(FeatureName.PowerConsumption))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            IsReadOnly = true;

            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out var value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            var supportedFeatures = _device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)this.Name));
            if (supportedFeatures == null)
                return;

            // No sub-features are needed, so the presence of the master entry alone marks the
            // feature supported. Without that entry, IsSupported is not set here.
            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool IsValidValue(object newValue)
        {
            // Rejects null, non-string and empty-string values, so the empty string produced by a
            // failed read is not a valid value.
            return newValue is string stringValue && !string.IsNullOrEmpty(stringValue);
        }

        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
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
            bool ret;
            try
            {
                // The out value is used only when the call reports SUCCESS; any other code falls
                // through to the empty-string result below.
                ret = _device.GetDisplayControlsV2().GetPowerConsumption(_device.GetDeviceId(), out var powerConsumptionValue) == IXVEVO.ExternalDisplayControl.Enumerations.VCPErrorCode.SUCCESS;
                if (ret)
                {
                    value = powerConsumptionValue;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // If the OSD menu is open we might get an exception
                // so catch it and return false to handle it as if it
                // were simply just false and recover gracefully.
                Log.Error($"Error getting Power Consumption value from display for device {_device.GetDeviceId()}: {ex.Message}. OSD likely open.");
                ret = false;
            }

            // Both the non-success path and the caught exception end here, so callers receive an
            // empty string alongside false.
            value = string.Empty;
            return ret;
        }
    }
}
