using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using System;
using System.Collections.Generic;
using static DisplayManagerCore.Defines.FeatureNameDefines;
using static DisplayManagerCore.Defines.FeatureValuesDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Enum feature whose possible values are the strings of the HDR subfunctions that the display
    /// reports.
    /// </summary>
    public class HDR : EnumFeatureDefinition
    {
        IFeatureDevice _device;

        public HDR(IFeatureDevice device)
            : base(Defines.FeatureName.HDR, GetFeatureLabel(Defines.FeatureName.HDR))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // The initial value is read only when Initialize() marked the feature supported.
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
        }

        /// <summary>
        /// IsSupported becomes true only if the OSD VCP is available, subfeatures are listed, and
        /// UpdatePossibleValues accepts them. Any early return leaves it unchanged.
        /// </summary>
        public override void Initialize()
        {
            // First, check if the OSD can be controlled. If not, we will not continue checking supported values.
            if (_device.GetDisplayControlsV2().IsHdrOsdVcpAvailable(_device.GetDeviceId(), out var isAvailable) != VCPErrorCode.Success || !isAvailable)
            {
                return;
            }
            VCPMasterFeature? feature = _device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == GetVCPMasterFunction((Defines.FeatureName)Name));

            // "possibleValues" contains the string equivalents of VCPSubFunctions used by the feature.
            List<VCPSubFunction>? subFunctions = feature?.SubFeatures;
            if (subFunctions == null || subFunctions.Count == 0)
            {
                return;
            }

            List<string> possibleValues = new();
            foreach (VCPSubFunction subFunction in subFunctions)
            {
                // Subfunctions with no string equivalent are dropped without notice.
                if (GetVCPSubFunctionString((Defines.FeatureName)Name, subFunction, out string possibleValue))
                {
                    possibleValues.Add(possibleValue);
                }
            }

            if (!UpdatePossibleValues(possibleValues))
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
            // This stays the empty string when the display reports the NotSupported subfunction
            // and the method still returns true.
            value = string.Empty;

            VCPErrorCode result = _device.GetDisplayControlsV2().GetHDRSettings(_device.GetDeviceId(), out VCPSubFunction subFunction);
            switch (result)
            {
                // Both codes are treated alike here; the returned subfunction decides the outcome.
                case VCPErrorCode.Success:
                case VCPErrorCode.NotSupported:
                    // NotSupported is used to identify unsupported monitors/Display models, and we won't get a value from them.
                    if (subFunction == VCPSubFunction.NotSupported)
                    {
                        return true;
                    }
                    // Get the C# equivalent for the subfunction value returned.
                    if (!GetVCPSubFunctionString((Defines.FeatureName)Name, subFunction, out string stringValue))
                    {
                        return false;
                    }
                    // Set the value to the feature value.
                    value = stringValue;
                    return true;
            }
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // First, verify if the value is a valid string.
            if (!IsValidValue(value))
            {
                return false;
            }

            string stringValue = (value as string) ?? string.Empty;

            // Get the VCPSubFunction equivalent of the value to apply it to the feature.
            VCPSubFunction subFunction = GetVCPSubFunction((Defines.FeatureName)Name, stringValue);
            // -1 marks a string with no subfunction mapping.
            if ((int)subFunction == -1)
            {
                return false;
            }

            // Apply the new value to the Feature
            return _device.GetDisplayControlsV2().SetHDRSettings(_device.GetDeviceId(), subFunction) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // The local value is stored only after the display accepted the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue() => GetValueLocal();
    }
}
