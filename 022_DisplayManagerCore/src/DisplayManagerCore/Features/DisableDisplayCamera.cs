/*
 * Exposes a boolean feature that is true when the display reports its webcam as off, read from and
 * written to the display through the device's display controls. The constructor checks support
 * from the supported-feature list, then seeds the local value from the display when supported.
 * SetValue writes to the display first and updates the local copy only when that write succeeds.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class DisableDisplayCamera : BoolFeatureDefinition
    {
        private IFeatureDevice? _device;

        public DisableDisplayCamera(IFeatureDevice device) : base(FeatureName.DisableDisplayCamera, FeatureNameDefines.GetFeatureLabel(FeatureName.DisableDisplayCamera), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported)
            {
                if (GetFeatureValueFromDisplay(out var value))
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            // Supported only if some supported feature's master function matches this feature's
            // mapped master function; a null feature list also leaves it unsupported.
            if (_device!.GetDisplayControlsV2().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name)) is null)
            {
                return;
            }

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            value = null;
            var retCode = _device!.GetDisplayControlsV2().GetWebCamStatus(_device.GetDeviceId(), out WebCamStatus currentValue);
            switch (retCode)
            {
                case VCPErrorCode.SET_CMD_SUCCESSFULLY:
                // A read-data error is handled like success, so the out status from that call is
                // still turned into a value.
                case VCPErrorCode.VCPCODE_STATUS_FAIL_READ_DATA_ERROR:
                    {
                        // True means the camera is off; every other webcam status maps to false.
                        value = currentValue == WebCamStatus.WEBCAM_STATUS_OFF;
                        return true;
                    }
                default:
                    break;
            }

            return false;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // Non-bool values fall back to false once validation has passed.
            var enableValue = value is bool boolValue ? boolValue : false;
            var vcpValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, enableValue);
            // A mapping result of -1 is rejected before anything is sent to the display.
            if ((int)vcpValue == -1)
            {
                return false;
            }

            return _device!.GetDisplayControlsV2().SetWebCamStatus(_device.GetDeviceId(), vcpValue) == VCPErrorCode.SET_CMD_SUCCESSFULLY;
        }

        public override bool SetValue(object? newValue)
        {
            // Short-circuit keeps the local value unchanged when the display write fails.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
