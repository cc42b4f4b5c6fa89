/*
 * Maps the monitor's supported input sources to display strings and reads and switches the active
 * input. Initialize builds a dictionary from each string to its VCPSubFunction and publishes the
 * keys as the possible values. Reads and writes both go through that dictionary, so only sources
 * listed at startup can be reported or selected. The constructor stores the current input locally
 * only when setup succeeded.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using static DisplayManagerCore.Defines.FeatureNameDefines;
using static DisplayManagerCore.Defines.FeatureValuesDefines;

namespace DisplayManagerCore.Features
{
    public class InputSource : EnumFeatureDefinition
    {
        IFeatureDevice _device;

        /// <summary>
        /// Filled once by Initialize and emptied and set to null by Dispose. Any get or set after
        /// Dispose would dereference null.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _inputSourceMappings;

        public InputSource(IFeatureDevice device)
            : base(Defines.FeatureName.InputSource, GetFeatureLabel(Defines.FeatureName.InputSource))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            _inputSourceMappings = new();

            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            // A failed query leaves IsSupported unset and the mapping empty.
            if (_device.GetDisplayControlsV2().GetSupportedInputSourceValues(_device.GetDeviceId(), out List<VCPSubFunction>? subFunctions) != VCPErrorCode.Success)
            {
                return;
            }

            if (subFunctions == null || subFunctions.Count == 0)
            {
                return;
            }

            foreach (VCPSubFunction subFunction in subFunctions)
            {
                if (GetVCPSubFunctionString(Defines.FeatureName.InputSource, subFunction, out string possibleValue))
                {
                    // Subfunctions with no string form are dropped. If two subfunctions yield the
                    // same string, the later one overwrites the earlier.
                    _inputSourceMappings[possibleValue] = subFunction;
                }
            }

            // If the possible values cannot be updated, the feature stays unsupported even though
            // the mapping is filled.
            if (!UpdatePossibleValues(_inputSourceMappings.Keys.ToList()))
            {
                return;
            }
            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            _inputSourceMappings.Clear();
            _inputSourceMappings = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = string.Empty;

            VCPErrorCode result = _device.GetDisplayControlsV2().GetInputSelect(_device.GetDeviceId(), out VCPSubFunction subFunction);
            if (result != VCPErrorCode.Success)
            {
                return false;
            }
            // NotSupported is used to identify unsupported monitors/Display models, and we won't get a value from them.
            if (subFunction == VCPSubFunction.NotSupported)
            {
                // Reports success but leaves value as string.Empty, so the constructor stores an
                // empty string locally.
                return true;
            }
            // Get the C# equivalent for the subfunction value returned.
            if (!GetVCPSubFunctionString(Defines.FeatureName.InputSource, subFunction, out string stringValue) || !_inputSourceMappings.ContainsKey(stringValue))
            {
                return false;
            }
            // Set the value to the feature value.
            value = stringValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // First, verify if the value is a valid string.
            if (!IsValidValue(value))
            {
                return false;
            }

            string stringValue = (value as string) ?? string.Empty;
            // Verify to ensure the compatibility with the possible input sources
            if (!_inputSourceMappings.TryGetValue(stringValue, out VCPSubFunction subFunction))
            {
                return false;
            }

            // Apply the new value to the Feature
            return _device.GetDisplayControlsV2().SetInputSelect(_device.GetDeviceId(), subFunction) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // The local value changes only after the display accepts the switch.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue() => GetValueLocal();
    }
}
