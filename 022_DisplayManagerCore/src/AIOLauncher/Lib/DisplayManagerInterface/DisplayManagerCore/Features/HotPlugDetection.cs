using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using System;
using static DisplayManagerCore.Defines.FeatureNameDefines;
using static DisplayManagerCore.Defines.FeatureValuesDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Bool feature driven by the hot plug detection subfunction.
    /// </summary>
    public class HotPlugDetection : BoolFeatureDefinition
    {
        IFeatureDevice _device;

        public HotPlugDetection(IFeatureDevice device)
            : base(Defines.FeatureName.HotPlugDetection, GetFeatureLabel(Defines.FeatureName.HotPlugDetection), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                this.SetValueLocal(value);
            }
        }

        /// <summary>
        /// Support only requires the master function to be listed; its subfunctions are not
        /// checked.
        /// </summary>
        public override void Initialize()
        {
            VCPMasterFeature? vcpFeature = _device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == GetVCPMasterFunction((Defines.FeatureName)Name));
            if (vcpFeature == null)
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

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            VCPErrorCode result = _device.GetDisplayControlsV2().GetHotPlugDetection(_device.GetDeviceId(), out VCPSubFunction subFunction);
            // Unlike HDR, a NotSupported error code is a failure here.
            if (result != VCPErrorCode.Success)
            {
                return false;
            }
            // NotSupported is used to identify unsupported monitors/Display models, and we won't get a value from them.
            if (subFunction == VCPSubFunction.NotSupported)
            {
                // Returns true with a null value, so the caller stores nothing meaningful.
                return true;
            }
            // Get the C# equivalent for the subfunction value returned.
            if (!GetVCPSubFunctionBool((Defines.FeatureName)Name, subFunction, out bool boolValue))
            {
                return false;
            }
            // Set the value to the feature value.
            value = boolValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // First, verify if the value is a valid bool.
            if (!IsValidValue(value))
            {
                return false;
            }

            // The cast assumes a bool; SetValue always passes one.
            VCPSubFunction subFunction = GetVCPSubFunction((Defines.FeatureName)Name, (bool)value);
            if ((int)subFunction == -1)
            {
                return false;
            }

            // Apply the new value to the Feature
            return _device.GetDisplayControlsV2().SetHotPlugDetection(_device.GetDeviceId(), subFunction) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // Check if the newValue is a valid value first.
            bool newBoolValue;
            // Accepts a bool, or a string that bool.TryParse reads ("true", "FALSE",
            // case-insensitive). Null or any other type returns false.
            if (newValue is bool v)
            {
                newBoolValue = v;
            }
            else
            {
                if (!bool.TryParse(newValue as string, out newBoolValue))
                {
                    return false;
                }
            }

            // If it was a valid value, try to apply the value and then set the value to the feature value.
            return SetFeatureValueToDisplay(newBoolValue) && SetValueLocal(newBoolValue);
        }

        public override object GetValue() => GetValueLocal();
    }
}
