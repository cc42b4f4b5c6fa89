using System.ComponentModel;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Maps colour preset sub-function values to string labels of the form "Category: Name".
    /// </summary>
    public static class ColorValues
    {
        /// <summary>
        /// The category of a colour preset, named by the part of its label before the colon.
        /// </summary>
        public enum ColorPresetCategory
        {
            [Description("Standard")]
            Standard,
            [Description("Calibrated")]
            Calibrated,
            [Description("Custom")]
            Custom,
            [Description("Others")]
            Others
        }

        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new()
        {
            { VCPSubFunction.NVCPCODE_COLOR_NEUTRAL, "Standard: Neutral" },
            { VCPSubFunction.NVCPCODE_COLOR_WARM, "Standard: Warm" },
            { VCPSubFunction.NVCPCODE_COLOR_COOL, "Standard: Cool" },
            { VCPSubFunction.NVCPCODE_STATUS_BAL_SRGB, "Standard: sRGB" },
            { VCPSubFunction.NVCPCODE_COLOR_ADOBE_SRGB_MODE, "Standard: Adobe RGB" },
            { VCPSubFunction.NVCPCODE_COLOR_DCI_P3, "Calibrated: DCI-P3" },
            { VCPSubFunction.CUSTOMRGB, "Custom: RGB" },
        };
    }
}
