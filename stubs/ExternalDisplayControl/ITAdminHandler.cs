// Stand-in for the monitor-control kit's IT-admin handler (DisplayControlsV2.ITAdminHandler): the
// locks an IT administrator puts on a monitor's webcam, speaker and audio menu.
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace IXVEVO.ExternalDisplayControl
{
    public class ITAdminHandler
    {
        private readonly DisplayControlsV2 _controls;

        internal ITAdminHandler(DisplayControlsV2 controls)
        {
            _controls = controls;
        }

        public bool IsITAdminSpeakerPresent(string serialNumber) => _controls.Find(serialNumber)?.HasItAdminSpeaker == true;

        public VCPErrorCode GetITAdminSpeakerStatus(string serialNumber, out VCPSubFunction status)
        {
            var monitor = _controls.Find(serialNumber);
            status = monitor?.HasItAdminSpeaker == true ? monitor.ItAdminSpeakerStatus : VCPSubFunction.NotSupported;
            return monitor?.HasItAdminSpeaker == true ? VCPErrorCode.Success : VCPErrorCode.NotSupported;
        }

        public VCPErrorCode SetITAdminSpeakerStatus(string serialNumber, VCPSubFunction status)
        {
            var monitor = _controls.Find(serialNumber);
            if (monitor?.HasItAdminSpeaker != true ||
                (status != VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_SUPPORT_INTERNAL_SPEAKER_ON && status != VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_SUPPORT_INTERNAL_SPEAKER_OFF))
            {
                return VCPErrorCode.NotSupported;
            }
            monitor.ItAdminSpeakerStatus = status;
            return VCPErrorCode.Success;
        }

        public VCPErrorCode GetITAdminAudioMenuStatus(string serialNumber, out VCPSubFunction status)
        {
            var monitor = _controls.Find(serialNumber);
            status = monitor?.ItAdminAudioMenuStatus ?? VCPSubFunction.NotSupported;
            return monitor == null ? VCPErrorCode.NotSupported : VCPErrorCode.Success;
        }

        public VCPErrorCode SetITAdminAudioMenuStatus(string serialNumber, VCPSubFunction status)
        {
            var monitor = _controls.Find(serialNumber);
            if (monitor == null ||
                (status != VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_ENABLED && status != VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_DISABLED))
            {
                return VCPErrorCode.NotSupported;
            }
            monitor.ItAdminAudioMenuStatus = status;
            return VCPErrorCode.Success;
        }

        public bool GetWebcamSupportStatus(string serialNumber) => _controls.Find(serialNumber)?.HasItAdminWebcam == true;

        public VCPErrorCode GetITAdminWebCamStatus(string serialNumber, out VCPSubFunction status)
        {
            int raw = 0;
            var result = _controls.Find(serialNumber)?.Read(VCPMasterFunction.AdminUsbConnectivity, out raw);
            status = result == VCPErrorCode.Success ? (VCPSubFunction)raw : VCPSubFunction.NotSupported;
            return result ?? VCPErrorCode.NotSupported;
        }

        public VCPErrorCode SetITAdminWebCamStatus(string serialNumber, VCPSubFunction status) =>
            _controls.Write(serialNumber, VCPMasterFunction.AdminUsbConnectivity, (int)status);
    }
}
