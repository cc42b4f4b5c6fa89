/*
 * Exposes the current display resolution as an enum feature. Its possible values are the keys of a
 * resolution-to-refresh-rates map supplied by the caller. Selecting a resolution raises
 * OnNewRefreshRateList with that key's refresh-rate list before the value is stored locally.
 * Nothing is written to the display: SetFeatureValueToDisplay always returns false.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore.Features
{
    public class DisplayResolution : EnumFeatureDefinition
    {
        private IFeatureDevice? _device;
        /// <summary>
        /// Keys are resolution strings and values their refresh-rate strings; the map comes from
        /// the caller and is cleared on Dispose.
        /// </summary>
        private readonly Dictionary<string, List<string>> _possibleRefreshRatesAndResolutions;
        public event Action<List<string>>? OnNewRefreshRateList;

        public DisplayResolution(IFeatureDevice device, Action<List<string>> refreshRateUpdate, Dictionary<string, List<string>> possibleRefreshRatesAndResolutions) : base(FeatureName.Resolution, FeatureNameDefines.GetFeatureLabel(FeatureName.Resolution))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            OnNewRefreshRateList += refreshRateUpdate;
            _possibleRefreshRatesAndResolutions = possibleRefreshRatesAndResolutions;

            // Support depends only on whether the current resolution could be read from the
            // display.
            IsSupported = GetFeatureValueFromDisplay(out var value);
            // If the possible values cannot be updated from the map keys, the constructor stops
            // without storing the read value.
            if (!IsSupported || !UpdatePossibleValues(_possibleRefreshRatesAndResolutions.Keys.ToList()))
            {
                return;
            }

            // Going through SetValue rather than SetValueLocal also notifies the subscriber of the
            // refresh rates for the initial resolution.
            SetValue(value!.ToString());
        }

        public override void Dispose()
        {
            _device = null;
            OnNewRefreshRateList = null;
            _possibleRefreshRatesAndResolutions.Clear();
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            var retCode = _device!.GetDisplayControlsV2().GetResolution(_device.GetDeviceId(), out string resolution);
            if (!retCode)
            {
                value = null;
                return false;
            }

            value = resolution;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            return false;
        }

        public override bool SetValue(object? newValue)
        {
            if (!IsValidValue(newValue))
            {
                return false;
            }

            // Indexing assumes every value that passes IsValidValue is a key of the map; the event
            // fires before the local store.
            OnNewRefreshRateList?.Invoke(_possibleRefreshRatesAndResolutions[newValue!.ToString()!]);

            return SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
