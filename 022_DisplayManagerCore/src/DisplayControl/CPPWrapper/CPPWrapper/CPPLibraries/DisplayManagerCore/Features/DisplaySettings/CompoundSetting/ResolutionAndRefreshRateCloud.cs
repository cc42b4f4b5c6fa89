/*
 * Presents every supported resolution and refresh-rate pair as one enumerated string of the form
 * "WxH freq hz". The constructor builds the list of these strings from the device's
 * frequency-keyed collection, then caches the mode currently on the display. Reads map the
 * driver's resolution and frequency back onto a listed string, stepping one hertz up when needed.
 * Writes parse the string back into a resolution and an integer frequency for a single driver
 * call.
 */
namespace DisplayManagerCore.Features
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IXVEVO.ExternalDisplayControl.Interfaces;
    using global::DisplayManagerCore.Defines;
    using global::IXVEVO.ExternalDisplayControl.Enumerations;

    /// <summary>
    /// Setting for Resolution and Refresh Rate expressed as a single
    /// "WxH freq hz" mode string (e.g. "1080x1920 60 hz").
    /// Enumerates discrete modes from the driver's supported resolutions and refresh
    /// rates, deduplicates frequencies that are adjacent integers (keeps the higher),
    /// and presents individual modes as selectable values.
    /// </summary>
    public class ResolutionAndRefreshRateCloud : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public ResolutionAndRefreshRateCloud(IFeatureDevice device) : base(FeatureName.ResolutionAndRefreshRateCloud,
            FeatureNameDefines.GetFeatureLabel(FeatureName.ResolutionAndRefreshRateCloud))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Support needs both a successful driver query and an accepted list of possible
            // values. The && skips building the list when the query fails.
            IsSupported = _device.GetDisplayControlsV2().GetSupportedResolutionFrequencyCollection(_device.GetDeviceId(), out var supportedResolutionsAndRefreshRate)
                && UpdatePossibleValues(BuildPossibleValues(supportedResolutionsAndRefreshRate));

            if (!IsSupported)
            {
                return;
            }

            // The cached value is set only when the current mode can be read.
            if (GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // If either read fails, the method returns false with a null value.
            if (!_device.GetDisplayControlsV2().GetResolution(_device.GetDeviceId(), out var resolution) ||
                !_device.GetDisplayControlsV2().GetFrequency(_device.GetDeviceId(), out var frequency))
            {
                value = null;
                return false;
            }

            // Adjacent frequencies were merged into the higher one, so try that mode as well.
            var modeString = FormatModeString(resolution, frequency);
            // Only one step up is tried: a reported 59 on a resolution listed with 59 and 60 maps
            // to "1920x1080 60 hz". When neither string is listed, the unmatched mode string is
            // still returned with true.
            if (!IsValidValue(modeString) && int.TryParse(frequency, out var freq))
            {
                var nextFreqString = FormatModeString(resolution, (freq + 1).ToString());
                if (IsValidValue(nextFreqString))
                {
                    value = nextFreqString;
                    return true;
                }
            }

            value = modeString;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            var modeString = value as string;
            if (modeString == null || !ParseModeString(modeString, out var resolution, out var frequency))
            {
                Serilog.Log.Warning("ResolutionAndRefreshRateCloud: Failed to parse mode string {ModeString}", value);
                return false;
            }

            Serilog.Log.Information("ResolutionAndRefreshRateCloud: Setting display mode to {ModeString}", modeString);
            return _device.GetDisplayControlsV2().SetResolutionAndFrequency(_device.GetDeviceId(), resolution, frequency) == ErrorCode.None;
        }

        public override bool SetValue(object newValue)
        {
            // This checks the value against the possible values, which SetFeatureValueToDisplay
            // does not do. The cache is updated only after the display accepts the mode.
            if (!IsValidValue(newValue))
            {
                return false;
            }

            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            return SetValueLocal(newValue);
        }

        public static string FormatModeString(string resolution, string frequency)
        {
            return $"{resolution} {frequency} hz";
        }

        /// <summary>
        /// Parsing "1920x1080 60 hz" works like this: the suffix match ignores case, beforeHz
        /// becomes "1920x1080 60", and the last space splits it into "1920x1080" and 60. Returns
        /// false for null, empty, a missing suffix, no space or a non-integer frequency. resolution
        /// may already be set when the frequency fails to parse.
        /// </summary>
        public static bool ParseModeString(string modeString, out string resolution, out int frequency)
        {
            resolution = null;
            frequency = 0;

            if (string.IsNullOrEmpty(modeString))
            {
                return false;
            }

            // Expected format: "{W}x{H} {freq} hz"
            if (!modeString.EndsWith(" hz", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var beforeHz = modeString.Substring(0, modeString.Length - " hz".Length).Trim();

            // Find the last space separating resolution from frequency
            var lastSpaceIndex = beforeHz.LastIndexOf(' ');
            if (lastSpaceIndex < 0)
            {
                return false;
            }

            resolution = beforeHz.Substring(0, lastSpaceIndex).Trim();
            return int.TryParse(beforeHz.Substring(lastSpaceIndex + 1).Trim(), out frequency);
        }

        /// <summary>
        /// Produces the possible values ordered by resolution, largest width and then largest
        /// height first, with each resolution's frequencies in ascending order.
        /// </summary>
        private static List<string> BuildPossibleValues(Dictionary<int, List<string>> collection)
        {
            // Build a map: resolution -> list of frequency ints
            var resolutionToFreqs = new Dictionary<string, List<int>>();
            foreach (var kvp in collection)
            {
                var freq = kvp.Key;
                foreach (var res in kvp.Value)
                {
                    if (!resolutionToFreqs.ContainsKey(res))
                    {
                        resolutionToFreqs[res] = [];
                    }
                    resolutionToFreqs[res].Add(freq);
                }
            }

            // Sort resolutions by width desc, then height desc
            var sortedResolutions = resolutionToFreqs.Keys.ToList();
            sortedResolutions.Sort((a, b) =>
            {
                SplitResolution(a, out var wA, out var hA);
                SplitResolution(b, out var wB, out var hB);
                var widthCmp = wB.CompareTo(wA);
                return widthCmp != 0 ? widthCmp : hB.CompareTo(hA);
            });

            // For each resolution: sort freqs ascending, deduplicate adjacent ints (keep higher)
            var result = new List<string>();
            foreach (var res in sortedResolutions)
            {
                var freqs = resolutionToFreqs[res];
                freqs.Sort();
                // Scanning pairs from the top down, the lower of two rates one apart is removed.
                // [50, 59, 60] becomes [50, 60]. In the chain [59, 60, 61], 60 is removed first,
                // after which 59 and 61 are two apart, leaving [59, 61].
                for (var i = freqs.Count - 2; i >= 0; i--)
                {
                    if (freqs[i + 1] - freqs[i] == 1)
                    {
                        freqs.RemoveAt(i); // remove lower
                    }
                }
                foreach (var freq in freqs)
                {
                    result.Add(FormatModeString(res, freq.ToString()));
                }
            }

            return result;
        }

        /// <summary>
        /// Malformed parts leave width or height at zero, so such resolutions sort after
        /// well-formed ones.
        /// </summary>
        private static void SplitResolution(string resolution, out int width, out int height)
        {
            width = 0;
            height = 0;
            var parts = resolution.Split('x', 'X');
            if (parts.Length >= 2)
            {
                int.TryParse(parts[0].Trim(), out width);
                int.TryParse(parts[1].Trim(), out height);
            }
        }
    }
}
