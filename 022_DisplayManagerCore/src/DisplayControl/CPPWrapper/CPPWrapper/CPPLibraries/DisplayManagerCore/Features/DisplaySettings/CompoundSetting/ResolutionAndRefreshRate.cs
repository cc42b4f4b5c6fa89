/*
 * Exposes resolution and refresh rate as one compound feature made of two child settings, backed
 * by the device's supported-mode collection. The constructor inverts that collection into a
 * resolution-to-frequencies map, which both the resolution child and SetFeatureValueToDisplay use.
 * A write sends resolution and frequency to the display in a single call first, and only then
 * updates the child settings. A read either gathers the cached child values or asks each child to
 * read the display.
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
    /// Class to control and query Resolution And Refresh Rate from Display.
    /// </summary>
    public class ResolutionAndRefreshRate : CompoundFeatureDefinition
    {
        /// <summary>
        /// Maps each resolution string to its frequency strings, highest first. It stays null when
        /// the device reports no supported collection.
        /// </summary>
        private readonly Dictionary<string, List<string>> _possibleRefreshRatesAndResolutions;
        private IFeatureDevice _device;

        public ResolutionAndRefreshRate(IFeatureDevice device) : base(FeatureName.ResolutionAndRefreshRate,
            FeatureNameDefines.GetFeatureLabel(FeatureName.ResolutionAndRefreshRate))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // The collection is keyed by frequency, and each entry lists the resolutions available
            // at that frequency.
            IsSupported = _device.GetDisplayControlsV2().GetSupportedResolutionFrequencyCollection(_device.GetDeviceId(), out var supportedResolutionsAndRefreshRate);
            if (!IsSupported)
            {
                // Returning here leaves no child settings and leaves the map null.
                return;
            }

            _possibleRefreshRatesAndResolutions = InvertResolutionFrequencyDictionary(supportedResolutionsAndRefreshRate);

            var refreshRate = new RefreshRate(device);
            // The resolution setting receives the refresh-rate setting's Update method and the
            // same map, so the refresh rate has to be built first.
            var resolution = new DisplayResolution(device, refreshRate.Update, _possibleRefreshRatesAndResolutions);

            AddSetting(refreshRate);
            AddSetting(resolution);

            foreach (var setting in Settings)
            {
                // The compound is supported only if every child reports support.
                IsSupported &= setting.IsSupported;
            }
        }

        public override void Dispose()
        {
            _device = null;

            IsSupported = false;
            IsInitialized = false;
            
            base.Dispose();
        }

        /// <summary>
        /// newValue must be a List&lt;DisplaySetting&gt;. The display is written first, and child
        /// caches are touched only after that write succeeds.
        /// </summary>
        public override bool SetValue(object newValue)
        {
            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            var ret = true;
            ((List<DisplaySetting>)newValue).ForEach(newSetting =>
            {
                // Children are matched by Label against each entry's Name. Every entry is applied
                // even after a failure, and any failure makes the result false.
                if (!Settings.Find(v => v.Label == newSetting.Name).SetValue(newSetting.Value))
                {
                    ret = false;
                }
            });

            return ret;
        }

        public override object GetValue()
        {
            // Builds the result from cached child values without touching the device.
            var compoundSettings = new List<DisplaySetting>();
            Settings.ForEach(setting =>
            {
                compoundSettings.Add(new DisplaySetting
                {
                    Name = setting.Label,
                    Type = setting.Type.ToString(),
                    Value = setting.GetValue()
                });
            });

            return compoundSettings;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            var compoundSettings = new List<DisplaySetting>();
            foreach (var setting in Settings)
            {
                // A single failed child read aborts the whole read and returns a null value.
                if (setting.GetFeatureValueFromDisplay(out var repositoryValue))
                {
                    compoundSettings.Add(new DisplaySetting
                    {
                        Name = setting.Label,
                        Type = setting.Type.ToString(),
                        Value = repositoryValue
                    });
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            value = compoundSettings;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                Serilog.Log.Warning("Invalid value passed to SetFeatureValueToDisplay for ResolutionAndRefreshRate");
                return false;
            }

            // Entries are looked up by feature label. An entry missing from the list falls back to
            // that child's cached value, so a caller may send only one of the two.
            var resolutionObject = (value as List<DisplaySetting>)?.FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.Resolution))?.Value;
            var resolution = resolutionObject ?? Settings.Find(setting => (FeatureName)setting.Name == FeatureName.Resolution).GetValue();

            var refreshRateObject = (value as List<DisplaySetting>)?.FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate))?.Value;
            var refreshRate = refreshRateObject ?? Settings.Find(setting => (FeatureName)setting.Name == FeatureName.RefreshRate).GetValue();

            // A refresh rate that the chosen resolution does not offer is replaced by its first
            // listed rate, which is the highest because the lists are sorted descending. For
            // example, 1920x1080 listed as [60, 50] with a requested 75 becomes 60.
            if (!_possibleRefreshRatesAndResolutions[resolution as string].Contains(refreshRate as string))
            {
                refreshRate = _possibleRefreshRatesAndResolutions[resolution as string].FirstOrDefault();
            }

            // The driver call takes the frequency as an int, while the map stores strings.
            if (!int.TryParse(refreshRate as string, out var refreshRateInt))
            {
                Serilog.Log.Warning("Failed to parse refresh rate {RefreshRate} to int", refreshRate);
                return false;
            }

            Serilog.Log.Information("Setting resolution to {Resolution} and refresh rate to {RefreshRate}", resolution, refreshRate);
            return _device.GetDisplayControlsV2().SetResolutionAndFrequency(_device.GetDeviceId(), (string)resolution, refreshRateInt) == ErrorCode.None;
        }

        /// <summary>
        /// Turns the frequency-to-resolutions collection into resolution-to-frequencies. For
        /// example, {60: [1920x1080], 59: [1920x1080]} becomes {1920x1080: [60]} once adjacent
        /// rates are merged.
        /// </summary>
        public static Dictionary<string, List<string>> InvertResolutionFrequencyDictionary(Dictionary<int, List<string>> input)
        {
            var tempDictionary = new Dictionary<string, List<string>>();

            foreach (var kvp in input)
            {
                var frequency = kvp.Key;

                foreach (var resolution in kvp.Value)
                {
                    if (!tempDictionary.ContainsKey(resolution))
                    {
                        tempDictionary[resolution] = [];
                    }

                    tempDictionary[resolution].Add(frequency.ToString());
                }
            }

            // Sort frequencies descending and remove adjacent frequencies
            var sortedKeys = tempDictionary.Keys.ToList();
            foreach (var key in sortedKeys)
            {
                // int.Parse throws if a stored frequency is not numeric.
                var sortedList = tempDictionary[key].OrderByDescending(r => int.Parse(r)).ToList();

                // Remove adjacent frequencies
                for (var i = sortedList.Count - 1; i > 0; i--)
                {
                    // Walking from the lowest rate upward, a rate exactly one below its higher
                    // neighbour is dropped. [61, 60, 59] loses 59, then 60, leaving [61]. [60, 59,
                    // 50] becomes [60, 50].
                    if (!int.TryParse(sortedList[i], out var currentFrequency) ||
                        !int.TryParse(sortedList[i - 1], out var previousFrequency) ||
                        previousFrequency - currentFrequency != 1)
                    {
                        continue;
                    }

                    sortedList.RemoveAt(i);
                }

                tempDictionary[key] = sortedList;
            }

            // Reorder the dictionary by resolution
            var orderedDictionary = tempDictionary
                .OrderByDescending(kvp =>
                {
                    // Keys must be WxH with numeric parts, or int.Parse throws. The tuples compare
                    // width first, then height.
                    var parts = kvp.Key.Split('x', 'X');
                    var width = int.Parse(parts[0]);
                    var height = int.Parse(parts[1]);
                    return (width, height);
                })
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Clearing the working map does not empty the returned one, which holds its own
            // entries pointing to the same lists.
            tempDictionary.Clear();

            return orderedDictionary;
        }
    }
}
