/*
 * Translates feature identifiers into a display label and into the VCP master function used for
 * that feature. The label comes from the enum value's description through
 * EnumExtensions.TryGetDescription, and the function comes from a fixed private table.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    public static class FeatureNameDefines
    {
        #region Reverse Lookups
        //lookup for feature definition key mapping to VCP master function
        private static readonly Dictionary<FeatureName, VCPMasterFunction> featureToVCPMasterFuntion = new Dictionary<FeatureName, VCPMasterFunction>()
        {
            { FeatureName.Sharpness, VCPMasterFunction.ImageControl_Sharpness },
            { FeatureName.Brightness, VCPMasterFunction.ImageControl_Backlight},
            { FeatureName.Contrast, VCPMasterFunction.ImageControl_Contrast},
            { FeatureName.BlackStretch, VCPMasterFunction.ImageControl_BlackLevel},
            { FeatureName.DynamicContrast, VCPMasterFunction.ImageControl_DFC_OSD},
            { FeatureName.InputSource, VCPMasterFunction.InputSelection },
            { FeatureName.ColorPreset, VCPMasterFunction.RGBColour_ColorPreset },
            { FeatureName.AutoSwitchInputSource, VCPMasterFunction.PipToggleModeWithHotPlug },
            { FeatureName.HotPlugDetection, VCPMasterFunction.HotPlugDetection },
            { FeatureName.PowerMode, VCPMasterFunction.StandbyMode },
            { FeatureName.AINoiseCancellation, VCPMasterFunction.AINoiseCancellationSelection},
            { FeatureName.ResponseTime, VCPMasterFunction.ResponseTime },
            { FeatureName.UsbcConfigurationStatus, VCPMasterFunction.UsbcConfigurationStatus},
            { FeatureName.HDR, VCPMasterFunction.HDRModes},
            { FeatureName.PowerConsumption, VCPMasterFunction.ImageControl_DFC_GA},
            { FeatureName.PortMode, VCPMasterFunction.UsbcExpansionPortSetting},
            { FeatureName.AutoSleep, VCPMasterFunction.PowerControl_AutoStandbyWhenNoSignal},
            { FeatureName.CustomBlue, VCPMasterFunction.RGBColour_Blue},
            { FeatureName.CustomGreen, VCPMasterFunction.RGBColour_Green },
            { FeatureName.CustomRed, VCPMasterFunction.RGBColour_Red },
            { FeatureName.AudioPreset, VCPMasterFunction.AudioSoundModePreset},
            { FeatureName.ConferencingMode, VCPMasterFunction.CameraTrackingControl_ConferencingMode},
            { FeatureName.ITAdminDisableDisplayCamera, VCPMasterFunction.AdminUsbConnectivity},
            { FeatureName.DisableDisplayCamera, VCPMasterFunction.UserUsbConnectivity},
            { FeatureName.NewControlValue, VCPMasterFunction.NewControlValue},
            { FeatureName.SystemVolume, VCPMasterFunction.SystemVolume },
        };

        /// <summary>
        /// Gives the description text of the enum value, or an empty string when TryGetDescription
        /// reports failure.
        /// </summary>
        public static string GetFeatureLabel(FeatureName feature)
        {
            if (!EnumExtensions.TryGetDescription(feature, out var description))
            {
                return string.Empty;
            }
            return description;
        }

        /// <summary>
        /// Returns the mapped function. For a feature not in the table, for example AutoBrightness,
        /// it returns default(VCPMasterFunction), the member with underlying value zero.
        /// </summary>
        public static VCPMasterFunction GetVCPMasterFunction(FeatureName feature)
        {
            if (featureToVCPMasterFuntion.ContainsKey(feature))
            {
                return featureToVCPMasterFuntion[feature];
            }
            return default;
        }
        #endregion
    }
}
