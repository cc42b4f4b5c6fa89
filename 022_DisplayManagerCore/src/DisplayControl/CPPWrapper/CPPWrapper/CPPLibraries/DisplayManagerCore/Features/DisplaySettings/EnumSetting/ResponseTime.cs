/*
 * Exposes the display's response time as an enumerated setting. Its choices come from the
 * sub-functions the device reports for this feature's VCP master function. Initialize fills those
 * choices and sets IsSupported, and the constructor then reads the current value from the display
 * and caches it. Writes translate the chosen string back to a VCP sub-function, send it, and
 * update the cache only after the display accepts it.
 */
namespace DisplayManagerCore.Features
{
    using System;
    using System.Collections.Generic;
    using IXVEVO.ExternalDisplayControl.Interfaces;
    using global::DisplayManagerCore.Defines;
    using global::IXVEVO.ExternalDisplayControl.Enumerations;

    /// <summary>
    /// Provides logic to query and control the Response Time feature of Display.
    /// </summary>
    public class ResponseTime : EnumFeatureDefinition
    {
        #region Member declarations

        private IFeatureDevice _device;

        #endregion

        #region Public methods

        public ResponseTime(IFeatureDevice device) : base(FeatureName.ResponseTime, FeatureNameDefines.GetFeatureLabel(FeatureName.ResponseTime))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Check if the device actually supports ResponseTime
            Initialize();

            // Only initialize if the feature is supported
            if (IsSupported && GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }
        }
        #endregion

        #region Private methods

        public override void Initialize()
        {
            // Finds the capability entry whose master function matches this feature. Sub-functions
            // without a known string are skipped, and IsSupported is set to true only when the
            // resulting list is accepted.
            var featureCapability = _device.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())
                ?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            var subFeatures = featureCapability?.SubFeatures;
            // Without a matching capability entry, IsSupported is left untouched.
            if (subFeatures == null) return;

            var possibleValues = new List<string>();
            foreach(var subFeature in subFeatures)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeature, out var subFeatureString))
                {
                    possibleValues.Add(subFeatureString);
                }
            }

            if(!UpdatePossibleValues(possibleValues)) return;

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = string.Empty;

            VCPSubFunction subFeatureValue = default;
            var getResponseTimeResult = _device.GetDisplayControlsV2().GetResponseTime(_device.GetDeviceId(), ref subFeatureValue);
            // Only a capability error counts as a failure here. Other result codes fall through to
            // converting the returned value.
            if (getResponseTimeResult == VCPErrorCode.VCPCapabilityError)
            {
                return false;
            }

            // 0xAAAA means no feature value was returned by the driver, return true to keep going
            if ((int)subFeatureValue == 0xAAAA)
            {
                // The value stays an empty string in this case, and the constructor caches it as
                // it is.
                return true;
            }

            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeatureValue, out var subFeatureString))
            {
                return false;
            }

            value = subFeatureString;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if(!IsValidValue(value))
            {
                return false;
            }

            var subFeatureString = value as string ?? string.Empty; // Ensure value is a non-null string
            var subFeature = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, subFeatureString);
            // -1 is returned when the string has no matching sub-function.
            if ((int)subFeature == -1)
            {
                return false;
            }

            var ret = _device.GetDisplayControlsV2().SetResponseTime(_device.GetDeviceId(), subFeature);
            var returnResult = ret == VCPErrorCode.None;

            return returnResult;
        }

        public override bool SetValue(object newValue)
        {
            // The cache is updated only after the display write succeeds.
            if (!SetFeatureValueToDisplay(newValue) || !SetValueLocal(newValue))
            {
                return false;
            }

            return true;
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
        #endregion
    }
}
