/*
 * Pairs each split-screen sub-function with a display label in both directions as static
 * dictionaries, covering the layout modes and the toggle, swap and reset actions.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Both maps are public static fields shared by every caller, so any entry added to one map
    /// must be mirrored in the other.
    /// </summary>
    public static class SplitScreenValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new()
        {
            { VCPSubFunction.SplitScreenOff, "Split Screen Off" },
            { VCPSubFunction.SplitScreenPip, "PiP (Picture-in-Picture)" },
            { VCPSubFunction.SplitScreenPbp, "PbP (Picture-by-Picture)" },
            { VCPSubFunction.SplitScreenDeviceBridge, "Device Bridge" },
            { VCPSubFunction.SplitScreenToggle, "Toggle Split Screen On or Off" },
            { VCPSubFunction.SplitScreenSwap, "Swap Left or Right Split Screen Inputs" },
            { VCPSubFunction.SplitScreenReset, "Reset Split Screen Menu" },
        };

        /// <summary>
        /// Uses the default case-sensitive comparer, so keys must match the labels above exactly,
        /// including the text in parentheses and the capitalisation.
        /// </summary>
        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = new()
        {
            { "Split Screen Off", VCPSubFunction.SplitScreenOff },
            { "PiP (Picture-in-Picture)", VCPSubFunction.SplitScreenPip },
            { "PbP (Picture-by-Picture)", VCPSubFunction.SplitScreenPbp },
            { "Device Bridge", VCPSubFunction.SplitScreenDeviceBridge },
            { "Toggle Split Screen On or Off", VCPSubFunction.SplitScreenToggle },
            { "Swap Left or Right Split Screen Inputs", VCPSubFunction.SplitScreenSwap },
            { "Reset Split Screen Menu", VCPSubFunction.SplitScreenReset },
        };
    }
}
