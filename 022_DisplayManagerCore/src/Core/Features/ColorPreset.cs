/*
 * Manages the display's color preset as an enum feature whose options are display strings mapped
 * back to VCP sub-functions. Initialize asks the color-preset control for the supported
 * sub-functions and skips those on the exclusion list or without a string mapping. Each remaining
 * string is recorded in two lookups: one from string to sub-function, and one from the text before
 * ':' to a category enum. The constructor then caches the current preset, and writes reach that
 * cache only after the display accepts them. BlackStretch calls GetColorPresetCategory to decide
 * whether it is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Utils;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class ColorPreset : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Maps each option string to the sub-function sent to the display. It is filled in
        /// Initialize and consulted by every read and write, so a preset missing from it can
        /// neither be reported as current nor be set.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _presetMappings = new();

        /// <summary>
        /// Keyed by the text before the first ':' of an option string, so all options that share
        /// that prefix share one category.
        /// </summary>
        private readonly Dictionary<string, ColorValues.ColorPresetCategory> _colorPresetCategoryMappings = new();

        // Presets to be excluded
        private readonly List<VCPSubFunction> _excludedPresets = new()
    {
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_1600K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_1800K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2000K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2200K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2400K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2600K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2800K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3000K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3200K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3400K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3600K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3800K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4000K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4200K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4400K,
        VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4600K,
        (VCPSubFunction)838,
        (VCPSubFunction)839,
        (VCPSubFunction)840,
        (VCPSubFunction)841,
        (VCPSubFunction)842,
        (VCPSubFunction)843,
        (VCPSubFunction)874,
        (VCPSubFunction)3015,
        (VCPSubFunction)3016,
        (VCPSubFunction)3017,
        (VCPSubFunction)3018,
        (VCPSubFunction)3019
    };

        public ColorPreset(IFeatureDevice device)
            : base(FeatureName.ColorPreset,
                FeatureNameDefines.GetFeatureLabel(FeatureName.ColorPreset))
        {
            _device = device ?? throw new System.ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object? currentValue))
            {
                SetValueLocal(currentValue!);
            }
        }

        public override void Initialize()
        {
            // A failed query or an empty list logs a warning and returns before IsSupported is
            // set, which leaves the feature unsupported.
            if (!_device.GetDisplayControlsV2().ColorPreset.GetSupportedColorPresetValues(
                _device.GetDeviceId(), out List<VCPSubFunction>? supportedValues))
            {
                Log.Warning("Failed to get supported color preset values for device {DeviceId}",
                    _device.GetDeviceId());
                return;
            }

            if (supportedValues == null || supportedValues.Count == 0)
            {
                Log.Warning("No supported color preset values found for device {DeviceId}",
                    _device.GetDeviceId());
                return;
            }

            // Populate feature value mappings
            foreach (var value in supportedValues)
            {
                // Excluded sub-functions never enter either lookup, so they can't be selected even
                // when the display reports them.
                if (_excludedPresets.Contains(value))
                {
                    continue;
                }

                if (!FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.ColorPreset,
                    value,
                    out string strValue))
                {
                    continue;
                }

                IncludeValueIntoMappings(strValue, value);
            }

            // The options are the mapping keys, so a string produced by two sub-functions appears
            // only once.
            UpdatePossibleValues([.. _presetMappings.Keys]);

            IsSupported = true;
        }

        private void IncludeValueIntoMappings(string strValue, VCPSubFunction vcpValue)
        {
            // The first sub-function seen for a string wins, and later ones that map to the same
            // string are ignored.
            if (!_presetMappings.ContainsKey(strValue))
            {
                _presetMappings[strValue] = vcpValue;
            }

            // For example, "A:B" gives the category "A", while a string with no ':' is used whole
            // as its own category.
            string category = strValue.Split(':').ElementAtOrDefault(0);

            if (!_colorPresetCategoryMappings.ContainsKey(category))
            {
                // Parse the description into enum
                var categoryEnum = EnumExtensions.GetEnumFromDescription(category, ColorValues.ColorPresetCategory.Others);
                _colorPresetCategoryMappings[category] = categoryEnum;
            }
        }

        public override void Dispose()
        {
            _device = null!;
            // The mapping and the device are released here. Read, write and GetVCPSubFunction
            // calls made after Dispose depend on fields that are now null.
            _presetMappings.Clear();
            _presetMappings = null!;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            value = string.Empty;

            if (_device.GetDisplayControlsV2().ColorPreset
                .GetColorPresetValue(_device.GetDeviceId(), out VCPSubFunction subFeature) != VCPErrorCode.SUCCESS)
            {
                return false;
            }
            // INVALID_VALUE counts as a successful read with an empty value.
            if (subFeature == VCPSubFunction.INVALID_VALUE)
            {
                return true;
            }
            FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.ColorPreset,
                                subFeature,
                                out string strValue);
            // Rejects a current preset that Initialize did not keep, including an excluded one, so
            // the read then fails.
            if (!_presetMappings.ContainsKey(strValue))
            {
                return false;
            }
            value = strValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            // Only strings kept in the mappings can be sent, and the display receives the mapped
            // sub-function.
            if (!_presetMappings.TryGetValue(value as string, out VCPSubFunction vcpValue))
            {
                return false;
            }

            return _device.GetDisplayControlsV2().ColorPreset
                .SetColorPresetValue(_device.GetDeviceId(), vcpValue) == VCPErrorCode.SUCCESS;
        }

        public override bool SetValue(object newValue)
        {
            // Cached only after the display accepts the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
        //Returns the VCPSubFunction corresponding to the current value
        public VCPSubFunction GetVCPSubFunction()
        {
            // An empty current value, or one not in the mappings, yields NONE.
            var strValue = GetValueLocal() as string ?? string.Empty;
            if (!_presetMappings.TryGetValue(strValue, out VCPSubFunction vcpValue))
            {
                return VCPSubFunction.NONE;
            }
            return vcpValue;
        }
        public ColorValues.ColorPresetCategory GetColorPresetCategory()
        {
            var strValue = GetValueLocal() as string ?? string.Empty;
            // Uses the same prefix rule as IncludeValueIntoMappings, so the cached value resolves
            // to its option's category. An unknown prefix, including one from an empty value,
            // gives Others.
            string category = strValue.Split(':').ElementAtOrDefault(0);
            if (!_colorPresetCategoryMappings.TryGetValue(category, out var categoryValue))
            {
                categoryValue = ColorValues.ColorPresetCategory.Others;
            }
            return categoryValue;
        }
    }
}
