using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;
using Serilog;
using static DisplayManagerCore.Defines.FeatureNameDefines;
using static DisplayManagerCore.Defines.FeatureValuesDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Bool feature where true means the IT admin has disabled the display camera.
    /// </summary>
    public class ITAdminDisableDisplayCamera : BoolFeatureDefinition
    {
        IFeatureDevice _device;

        public ITAdminDisableDisplayCamera(IFeatureDevice device)
            : base(Defines.FeatureName.ITAdminDisableDisplayCamera, GetFeatureLabel(Defines.FeatureName.ITAdminDisableDisplayCamera), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                this.SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            // If the feature is supported, set the IsSupported flag to true.
            IsSupported = _device.GetDisplayControlsV2().ITAdminHandler.GetWebcamSupportStatus(_device.GetDeviceId());
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            VCPErrorCode result = _device.GetDisplayControlsV2().ITAdminHandler.GetITAdminWebCamStatus(_device.GetDeviceId(), out VCPSubFunction subFunction);
            switch (result)
            {
                case VCPErrorCode.Success:
                case VCPErrorCode.NotSupported:
                    // NotSupported is used to identify unsupported monitors/Display models, and we won't get a value from them.
                    if (subFunction == VCPSubFunction.NotSupported)
                    {
                        return true;
                    }

                    // Only DisableDisplayCamera maps to true; any other subfunction reads as
                    // false.
                    bool boolValue = subFunction == VCPSubFunction.DisableDisplayCamera;
                    value = boolValue;
                    // Set the GUI value to display
                    return true;
            }
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // First, verify if the value is a valid bool.
            if (!IsValidValue(value))
            {
                return false;
            }
            // Yields the bool itself when value is a bool, otherwise false.
            bool boolValue = (value is bool ? 1 : 0) != 0 && (bool)value;
            // If not valid, return false.
            VCPSubFunction subFunction = GetVCPSubFunction((Defines.FeatureName)Name, boolValue);
            if ((int)subFunction == -1)
            {
                return false;
            }

            // The value is mirrored into DisableDisplayCamera when that feature is present and
            // supported. Its failure is only logged and does not stop the IT admin write.
            DisableDisplayCamera disableDisplayCameraFeature = _device.GetFeatureDefinition(Defines.FeatureName.DisableDisplayCamera) as DisableDisplayCamera;
            if (disableDisplayCameraFeature != null && disableDisplayCameraFeature.IsSupported)
            {
                if (disableDisplayCameraFeature.SetValue(boolValue))
                {
                    Log.Information($"Inside {Label}: Feature {disableDisplayCameraFeature.Label} set to value {boolValue}.");
                }
                else
                {
                    Log.Error($"Inside {Label}: Failed to set value for feature {disableDisplayCameraFeature.Label}.");
                }
            }
            // Apply the new value to the Feature
            return _device.GetDisplayControlsV2().ITAdminHandler.SetITAdminWebCamStatus(_device.GetDeviceId(), subFunction) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // Check if the newValue is a valid value first.
            bool newBoolValue;
            // Same parsing as the other bool features: a bool, or a string bool.TryParse accepts.
            if (newValue is bool to)
            {
                newBoolValue = to;
            }
            else
            {
                if (!bool.TryParse(newValue as string, out newBoolValue))
                {
                    return false;
                }
            }

            // If it was a valid value, try to apply the value and then set the value to the feature value.
            return SetFeatureValueToDisplay(newBoolValue) && SetValueLocal(newBoolValue);
        }

        public override object GetValue() => GetValueLocal();
    }
}
