using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Maps the VCP sub-function values of the display features to the labels and booleans that the features
    /// expose, and back. A value that a feature does not know maps to <see cref="VCPSubFunction.NONE"/> (-1).
    /// </summary>
    public static class FeatureValuesDefines
    {
        private static readonly Dictionary<VCPSubFunction, string> InputSourceToString = new()
        {
            { VCPSubFunction.InputDisplayPort1, "DisplayPort 1" },
            { VCPSubFunction.InputDisplayPort2, "DisplayPort 2" },
            { VCPSubFunction.InputHDMI1, "HDMI 1" },
            { VCPSubFunction.InputHDMI2, "HDMI 2" },
            { VCPSubFunction.InputUSBC, "USB-C" },
        };

        private static readonly Dictionary<VCPSubFunction, string> BlackStretchToString = new()
        {
            { VCPSubFunction.BlackStretchOff, "Off" },
            { VCPSubFunction.BlackStretchLow, "Low" },
            { VCPSubFunction.BlackStretchHigh, "High" },
        };

        private static readonly Dictionary<VCPSubFunction, string> PowerModeToString = new()
        {
            { VCPSubFunction.PowerModePerformance, "Performance" },
            { VCPSubFunction.PowerModePowerSaver, "Power Saver" },
        };

        private static readonly Dictionary<VCPSubFunction, string> PortModeToString = new()
        {
            { VCPSubFunction.PortModeHighDataSpeed, "High Data Speed" },
            { VCPSubFunction.PortModeHighResolution, "High Resolution" },
        };

        private static readonly Dictionary<VCPSubFunction, string> UsbcConfigurationToString = new()
        {
            { VCPSubFunction.UsbcConfigurationUSB2, "USB 2.0" },
            { VCPSubFunction.UsbcConfigurationUSB3, "USB 3.0" },
        };

        private static readonly Dictionary<VCPSubFunction, string> ResponseTimeToString = new()
        {
            { VCPSubFunction.ResponseTimeNormal, "Normal" },
            { VCPSubFunction.ResponseTimeFast, "Fast" },
            { VCPSubFunction.ResponseTimeFastest, "Fastest" },
        };

        private static readonly Dictionary<VCPSubFunction, string> HDRToString = new()
        {
            { VCPSubFunction.NVCPCODE_STATUS_HDR_OFF, "Off" },
            { VCPSubFunction.HDR_MODE, "HDR" },
            { VCPSubFunction.NVCPCODE_STATUS_HDR_1000, "HDR 1000" },
        };

        private static readonly Dictionary<FeatureName, Dictionary<VCPSubFunction, string>> FeatureValues = new()
        {
            { FeatureName.InputSource, InputSourceToString },
            { FeatureName.ColorPreset, ColorValues.VCPSubFunctionToString },
            { FeatureName.BlackStretch, BlackStretchToString },
            { FeatureName.PowerMode, PowerModeToString },
            { FeatureName.PortMode, PortModeToString },
            { FeatureName.UsbcConfigurationStatus, UsbcConfigurationToString },
            { FeatureName.ResponseTime, ResponseTimeToString },
            { FeatureName.HDR, HDRToString },
            { FeatureName.ConferencingMode, ConferencingModeValues.VCPSubFunctionToString },
            { FeatureName.SplitScreen, SplitScreenValues.VCPSubFunctionToString },
            { FeatureName.AudioPreset, AudioPresetValues.VCPSubFunctionToString },
        };

        /// <summary>
        /// The values of the on/off features: the value for true, then the value for false. For the "Disable ..."
        /// features true is the value that switches the thing off.
        /// </summary>
        private static readonly Dictionary<FeatureName, (VCPSubFunction True, VCPSubFunction False)> FeatureBoolValues = new()
        {
            { FeatureName.DynamicContrast, (VCPSubFunction.FeatureOn, VCPSubFunction.FeatureOff) },
            { FeatureName.HotPlugDetection, (VCPSubFunction.FeatureOn, VCPSubFunction.FeatureOff) },
            { FeatureName.AutoSwitchInputSource, (VCPSubFunction.FeatureOn, VCPSubFunction.FeatureOff) },
            { FeatureName.AINoiseCancellation, (VCPSubFunction.FeatureOn, VCPSubFunction.FeatureOff) },
            { FeatureName.AutoSleep, (VCPSubFunction.FeatureOn, VCPSubFunction.FeatureOff) },
            { FeatureName.AutoBrightness, (VCPSubFunction.FeatureOn, VCPSubFunction.FeatureOff) },
            { FeatureName.DisableDisplayCamera, (VCPSubFunction.NVCPCODE_STATUS_WEBCAM_OFF, VCPSubFunction.NVCPCODE_STATUS_WEBCAM_ON) },
            { FeatureName.ITAdminDisableDisplayCamera, (VCPSubFunction.DisableDisplayCamera, VCPSubFunction.EnableDisplayCamera) },
            { FeatureName.ITAdminDisableDisplayAudioMenu, (VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_DISABLED, VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_ENABLED) },
            { FeatureName.DisableDisplayAudioMenu, (VCPSubFunction.NVCPCODE_STATUS_AUDIO_MENU_OFF, VCPSubFunction.NVCPCODE_STATUS_AUDIO_MENU_ON) },
        };

        /// <summary>
        /// Gets the label of a feature's value.
        /// </summary>
        /// <returns>True if the feature has a label for the value.</returns>
        public static bool GetVCPSubFunctionString(FeatureName feature, VCPSubFunction value, out string strValue)
        {
            if (FeatureValues.TryGetValue(feature, out var values) && values.TryGetValue(value, out var label))
            {
                strValue = label;
                return true;
            }
            strValue = string.Empty;
            return false;
        }

        /// <summary>
        /// Gets the value that a feature's label (in any case) stands for, or <see cref="VCPSubFunction.NONE"/>.
        /// </summary>
        public static VCPSubFunction GetVCPSubFunction(FeatureName feature, string value)
        {
            if (value is null || !FeatureValues.TryGetValue(feature, out var values))
            {
                return VCPSubFunction.NONE;
            }

            foreach (var entry in values)
            {
                if (string.Equals(entry.Value, value, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Key;
                }
            }
            return VCPSubFunction.NONE;
        }

        /// <summary>
        /// Gets the value that sets an on/off feature to the given state, or <see cref="VCPSubFunction.NONE"/>.
        /// </summary>
        public static VCPSubFunction GetVCPSubFunction(FeatureName feature, bool value)
        {
            if (!FeatureBoolValues.TryGetValue(feature, out var values))
            {
                return VCPSubFunction.NONE;
            }
            return value ? values.True : values.False;
        }

        /// <summary>
        /// Gets the state of an on/off feature from its value.
        /// </summary>
        /// <returns>True if the value is one of the feature's two values.</returns>
        public static bool GetVCPSubFunctionBool(FeatureName feature, VCPSubFunction value, out bool boolValue)
        {
            boolValue = false;
            if (!FeatureBoolValues.TryGetValue(feature, out var values) || (value != values.True && value != values.False))
            {
                return false;
            }
            boolValue = value == values.True;
            return true;
        }

        public static bool GetSchedulerActionString(SchedulerAction action, out string strValue)
        {
            return SchedulerActionValues.SchedulerActionToString.TryGetValue(action, out strValue);
        }

        public static bool GetSchedulerOccurrenceString(SchedulerOccurrence occurrence, out string strValue)
        {
            return SchedulerOccurrenceValues.SchedulerOccurrenceToString.TryGetValue(occurrence, out strValue);
        }
    }
}
