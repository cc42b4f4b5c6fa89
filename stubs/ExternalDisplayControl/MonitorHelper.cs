// Stand-in for the monitor-control kit's monitor helper (DisplayControlsV2.MonitorHelperInstance):
// monitor details and raw VCP reads and writes by feature code.
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Model;

namespace IXVEVO.ExternalDisplayControl
{
    public class MonitorHelper
    {
        private readonly DisplayControlsV2 _controls;

        internal MonitorHelper(DisplayControlsV2 controls)
        {
            _controls = controls;
        }

        public bool GetMonitorInfo(string serialNumber, out MonitorInfo info)
        {
            info = _controls.Find(serialNumber)?.Info!;
            return info != null;
        }

        public bool GetNonContinuousVCPFeatureValue(string serialNumber, VCPMasterFunction feature, out VCPSubFunction value)
        {
            int raw = 0;
            var result = _controls.Find(serialNumber)?.Read(feature, out raw);
            value = result == VCPErrorCode.Success ? (VCPSubFunction)raw : VCPSubFunction.NotSupported;
            return result == VCPErrorCode.Success;
        }

        public bool SetContinuousVCPFeatureValue(VCPMasterFunction feature, string serialNumber, int value) =>
            _controls.Write(serialNumber, feature, value) == VCPErrorCode.Success;
    }
}
