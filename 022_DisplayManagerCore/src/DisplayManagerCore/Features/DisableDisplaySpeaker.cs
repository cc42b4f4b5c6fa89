/*
 * Exposes a boolean feature whose support comes from the IT-admin speaker presence check and whose
 * value is read from the IT-admin audio menu status. Writing sends the IT-admin audio menu status
 * first, then the regular audio menu status only if the first write succeeded; both are mapped
 * from the same boolean. After a successful read, the constructor seeds the local value and may
 * also set the IT-admin speaker status.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class DisableDisplaySpeaker : BoolFeatureDefinition
    {
        private IFeatureDevice? _device;

        public DisableDisplaySpeaker(IFeatureDevice device) : base(FeatureName.DisableDisplaySpeaker, FeatureNameDefines.GetFeatureLabel(FeatureName.DisableDisplaySpeaker), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported)
            {
                if (GetFeatureValueFromDisplay(out var value))
                {
                    SetValueLocal(value);

                    // The return code of the speaker status read is ignored; when its out value
                    // equals 0x1005, the internal speaker status is set to on.
                    _device.GetDisplayControlsV2().ITAdminHandler.GetITAdminSpeakerStatus(_device.GetDeviceId(), out VCPSubFunction speakerStatus);
                    if ((int)speakerStatus == 0x1005)
                    {
                        _device.GetDisplayControlsV2().ITAdminHandler.SetITAdminSpeakerStatus(_device.GetDeviceId(), VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_SUPPORT_INTERNAL_SPEAKER_ON);
                    }
                }
            }
        }

        public override void Initialize()
        {
            // Runs before any read in the constructor, and every later constructor step depends on
            // the IsSupported value set here.
            IsSupported = _device!.GetDisplayControlsV2().ITAdminHandler.IsITAdminSpeakerPresent(_device.GetDeviceId());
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
            var retCode = _device!.GetDisplayControlsV2().ITAdminHandler.GetITAdminAudioMenuStatus(_device.GetDeviceId(), out VCPSubFunction currentValue);
            switch (retCode)
            {
                case VCPErrorCode.SET_CMD_SUCCESSFULLY:
                case VCPErrorCode.VCPCODE_STATUS_FAIL_READ_DATA_ERROR:
                    {
                        // The value is true only when the raw status equals 0x1003; any other
                        // status gives false.
                        value = (int)currentValue == 0x1003;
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

            var enableValue = value is bool boolValue ? boolValue : false;
            // Mapped through the IT-admin audio menu feature name, not this feature's own name.
            var vcpValue = FeatureValuesDefines.GetVCPSubFunction(FeatureName.ITAdminDisableDisplayAudioMenu, enableValue);
            if ((int)vcpValue == -1)
            {
                return false;
            }

            var retItAdminAudioMenuStatus = _device!.GetDisplayControlsV2().ITAdminHandler.SetITAdminAudioMenuStatus(_device.GetDeviceId(), vcpValue);
            // An IT-admin failure is logged and ends the sequence before the regular audio menu is
            // touched.
            if (retItAdminAudioMenuStatus != VCPErrorCode.SET_CMD_SUCCESSFULLY)
            {
                Log.Error($"Inside {Label}: Failed to disable the speaker for display: {_device.GetDeviceId()}.");
                return false;
            }

            // Once the first write has succeeded, the overall result depends only on this second
            // write.
            var retAudioMenuStatus = _device.GetDisplayControlsV2().SetAudioMenuStatus(_device.GetDeviceId(), FeatureValuesDefines.GetVCPSubFunction(FeatureName.DisableDisplayAudioMenu, enableValue));
            return retAudioMenuStatus == VCPErrorCode.SET_CMD_SUCCESSFULLY;
        }

        public override bool SetValue(object? newValue)
        {
            bool valueB;
            // Accepts either a bool or a string that bool.TryParse understands, such as "True" or
            // "false". Anything else, including null, returns false before the display is touched.
            if (newValue is bool boolValue)
            {
                valueB = boolValue;
            }
            else if (!bool.TryParse(newValue as string, out valueB)) 
            { 
                return false; 
            }

            // The parsed bool, not the raw input, is both written and stored.
            return SetFeatureValueToDisplay(valueB) && SetValueLocal(valueB);
        }

        public override object? GetValue()
        {
            return GetValueLocal();
        }
    }
}
