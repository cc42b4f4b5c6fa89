/*
 * Pairs the two conferencing sub-functions with display labels, one static dictionary per lookup
 * direction.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Maps conferencing mode sub-function values to string labels.
    /// </summary>
    public static class ConferencingModeValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new()
        {
            { VCPSubFunction.ConferencingZoom, "Zoom" },
            { VCPSubFunction.ConferencingMicrosoftTeams, "Microsoft Teams" },
        };

        /// <summary>
        /// Built with OrdinalIgnoreCase, so "zoom" or "MICROSOFT TEAMS" also resolves, while the
        /// reverse map still returns the casing written here.
        /// </summary>
        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Zoom", VCPSubFunction.ConferencingZoom },
            { "Microsoft Teams", VCPSubFunction.ConferencingMicrosoftTeams },
        };
    }
}
