/*
 * Pairs each audio preset sub-function with a display label in two static dictionaries, one per
 * lookup direction, so code can turn a stored sub-function into text and turn text back into a
 * sub-function.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Maps audio preset sub-function values to string labels using Audio_Mode sub-functions 0x10CC-0x10D3.
    /// </summary>
    public static class AudioPresetValues
    {
        /// <summary>
        /// Eight entries; a sub-function missing here makes the indexer throw KeyNotFoundException,
        /// so TryGetValue suits unchecked input.
        /// </summary>
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new()
        {
            { VCPSubFunction.AudioMusic, "Music" },
            { VCPSubFunction.AudioMovie, "Movie" },
            { VCPSubFunction.AudioVoice, "Voice" },
            { VCPSubFunction.AudioMedia, "Media" },
            { VCPSubFunction.AudioHyperXGaming, "HyperX Gaming" },
            { VCPSubFunction.AudioCustom, "Custom" },
            { VCPSubFunction.AudioDTSMusic, "DTS Music" },
            { VCPSubFunction.AudioDTSVideo, "DTS Video" },
        };

        /// <summary>
        /// Uses the default case-sensitive comparer, so "music" does not match "Music"; its keys
        /// must stay identical to the other map's values.
        /// </summary>
        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = new()
        {
            { "Music", VCPSubFunction.AudioMusic },
            { "Movie", VCPSubFunction.AudioMovie },
            { "Voice", VCPSubFunction.AudioVoice },
            { "Media", VCPSubFunction.AudioMedia },
            { "HyperX Gaming", VCPSubFunction.AudioHyperXGaming },
            { "Custom", VCPSubFunction.AudioCustom },
            { "DTS Music", VCPSubFunction.AudioDTSMusic },
            { "DTS Video", VCPSubFunction.AudioDTSVideo },
        };
    }
}
