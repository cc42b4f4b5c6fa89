// Stand-in for the monitor-control kit's IDisplayControls: monitor discovery, readiness and firmware.
// GetAvailableFirmwareVersion and UpdateFirmware are the stand-in's own: no caller shows the kit's
// firmware-update calls, and DisplayManagerCore's firmware-update handler and monitor need these two.
using System.Collections.Generic;
using IXVEVO.ExternalDisplayControl.Model;
using IXVEVO.ExternalDisplayControl.Utilities;

namespace IXVEVO.ExternalDisplayControl.Interfaces
{
    public interface IDisplayControls
    {
        EventWindowHandler WindowHandler { get; }
        ICameraHandler CameraHandler { get; }

        void Initialize(string applicationName);
        void DeInitialize();
        List<MonitorInfo> GetDisplaysWithDetails();
        void FillVCPBasedDetails(string serialNumber);
        bool IsDisplayReady(string serialNumber);
        bool GetFirmwareVersion(string serialNumber, out string version);
        bool GetAvailableFirmwareVersion(string serialNumber, out string version);
        bool UpdateFirmware(string serialNumber);
    }
}
