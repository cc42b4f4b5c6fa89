// Stand-in for the monitor-control kit's IDisplayControlsV2: the VCP features of a monitor by serial
// number, its display modes, and the sub-handlers (colour preset, IT admin, power scheduler, audio,
// raw VCP access).
using System.Collections.Generic;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Model;

namespace IXVEVO.ExternalDisplayControl.Interfaces
{
    public interface IDisplayControlsV2 : IDisplayControls
    {
        new ICameraHandlerV2 CameraHandler { get; }
        ColorPresetHandler ColorPreset { get; }
        ITAdminHandler ITAdminHandler { get; }
        PowerSchedulerHandler PowerSchedulerHandler { get; }
        AudioHandler AudioHandler { get; }
        MonitorHelper? MonitorHelperInstance { get; }

        List<VCPMasterFeature>? GetSupportedFeatures(string serialNumber);
        bool IsFeatureSupported(string serialNumber, VCPMasterFunction feature);

        VCPErrorCode GetBrightness(string serialNumber, out int value);
        VCPErrorCode SetBrightness(string serialNumber, int value);
        VCPErrorCode GetContrast(string serialNumber, out int value);
        VCPErrorCode SetContrast(string serialNumber, int value);
        VCPErrorCode GetSharpness(string serialNumber, out int value);
        VCPErrorCode SetSharpness(string serialNumber, int value);
        VCPErrorCode GetDynamicContrast(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetDynamicContrast(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetBlackStretch(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetBlackStretch(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetConferencingMode(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetConferencingMode(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetHDRSettings(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetHDRSettings(string serialNumber, VCPSubFunction value);
        VCPErrorCode IsHdrOsdVcpAvailable(string serialNumber, out bool available);
        VCPErrorCode GetInputSelect(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetInputSelect(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetSupportedInputSourceValues(string serialNumber, out List<VCPSubFunction>? values);
        VCPErrorCode GetHotPlugDetection(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetHotPlugDetection(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetSupportedSplitScreenModes(string serialNumber, out List<VCPSubFunction> values);
        VCPErrorCode GetCurrentSplitScreenMode(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetSplitScreenMode(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetUSBCConfiguration(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetUSBCConfiguration(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetPowerMode(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetPowerMode(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetCurrentDisplayPortMode(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetDisplayPortMode(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetResponseTime(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetResponseTime(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetWebCamStatus(string serialNumber, out WebCamStatus status);
        VCPErrorCode SetWebCamStatus(string serialNumber, VCPSubFunction value);
        VCPErrorCode SetAudioMenuStatus(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetPersistentUSBCInputState(string serialNumber, out OnOffStatus status);
        VCPErrorCode SetPersistentUSBCInputState(string serialNumber, OnOffStatus status);
        VCPErrorCode GetBackLightHours(string serialNumber, out int hours);
        VCPErrorCode GetPowerConsumption(string serialNumber, out string value);
        VCPErrorCode GetMACAddress(string serialNumber, out string address);
        VCPErrorCode ExecuteFactoryReset(string serialNumber, string? cameraPath);

        bool GetResolution(string serialNumber, out string resolution);
        bool GetFrequency(string serialNumber, out string frequency);
        bool GetSupportedResolutionFrequencyCollection(string serialNumber, out Dictionary<int, List<string>> modes);
        ErrorCode SetResolutionAndFrequency(string serialNumber, string resolution, int frequency);
    }
}
