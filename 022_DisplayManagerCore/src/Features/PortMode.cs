/*
 * Exposes a display's port mode as a selectable list feature. At construction it reads the
 * device's supported-feature list to build the allowed labels, marks itself supported only if that
 * succeeds, and then caches the display's current mode. Reads and writes convert between VCP
 * sub-function codes and labels through FeatureValuesDefines. SetValue writes to the display
 * before updating the cache, while GetValue only returns the cache.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    public class PortMode : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        public PortMode(IFeatureDevice device) : base(FeatureName.PortMode, FeatureNameDefines.GetFeatureLabel(FeatureName.PortMode))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Initialize must run before the support check, because IsSupported is copied from the
            // IsInitialized flag that Initialize sets.
            Initialize();

            IsSupported = IsInitialized;

            if (IsSupported && GetFeatureValueFromDisplay(out var value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            // Picks the supported-feature entry whose master code matches this feature. A null
            // feature list or no match leaves subFunctions null and the feature uninitialized.
            var supportedFeatures = _device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)this.Name));
            var subFunctions = supportedFeatures?.SubFeatures;

            if (subFunctions == null) { return; }
            List<string> newList = new List<string>();
            // Sub-functions with no label mapping are skipped, so there can be fewer possible
            // values than codes reported by the display.
            foreach (var sf in subFunctions)                
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)this.Name, sf, out var newLabel))
                    newList.Add(newLabel);

            if (!UpdatePossibleValues(newList)) return;

            IsInitialized = true;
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

            VCPSubFunction displayPortMode = default;
            if (_device.GetDisplayControlsV2().GetCurrentDisplayPortMode(_device.GetDeviceId(), ref displayPortMode) != VCPErrorCode.SUCCESS)
                return false;

            // Ignore this response from the API, middleware, or driver because it is a bug.
            if ((int)displayPortMode == 0xAAAA)
                return true;

            // A code without a label counts as a failed read. The skipped response above instead
            // returns true with value still null, and the constructor then passes that null to
            // SetValueLocal.
            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)this.Name, displayPortMode, out var stringValue))
                return false;

            value = stringValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
                return false;

            string stringValue = value as string;

            var setting = FeatureValuesDefines.GetVCPSubFunction((FeatureName)this.Name, stringValue);

            if (setting == VCPSubFunction.INVALID)
                return false;

            return _device.GetDisplayControlsV2().SetDisplayPortMode(_device.GetDeviceId(), setting) == VCPErrorCode.SUCCESS;
        }

        public override bool SetValue(object newValue)
        {
            // Short-circuit order means the cache changes only after the display accepted the
            // write; a failed write leaves the cached value as it was.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
