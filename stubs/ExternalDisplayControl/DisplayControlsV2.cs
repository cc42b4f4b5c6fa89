// Stand-in for the monitor-control kit's DisplayControlsV2 (DDC/CI VCP access, monitor discovery,
// display modes, cameras). It answers from virtual monitors held in memory (VirtualMonitor); a test
// or the example attaches and detaches them, which raises the device-change events as the kit's
// hidden window would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using IXVEVO.ExternalDisplayControl.Utilities;

namespace IXVEVO.ExternalDisplayControl
{
    public class DisplayControlsV2 : IDisplayControlsV2
    {
        private readonly List<VirtualMonitor> _monitors = new List<VirtualMonitor>();
        private readonly HashSet<string> _capabilitiesRead = new HashSet<string>();
        private readonly CameraHandler _cameraHandler;
        private string? _application;

        /// <summary>One conferencing monitor with its camera, and one plain monitor.</summary>
        public DisplayControlsV2()
            : this(VirtualMonitor.Sample("CNC2340ABC", "HP E27m G4", withCamera: true), VirtualMonitor.Sample("CNK1120XYZ", "HP E24 G5", withCamera: false))
        {
        }

        public DisplayControlsV2(params VirtualMonitor[] monitors)
        {
            _monitors.AddRange(monitors);
            _cameraHandler = new CameraHandler(this);
            ColorPreset = new ColorPresetHandler(this);
            ITAdminHandler = new ITAdminHandler(this);
            PowerSchedulerHandler = new PowerSchedulerHandler(this);
            AudioHandler = new AudioHandler();
            MonitorHelperInstance = new MonitorHelper(this);
        }

        /// <summary>How long a firmware update keeps the monitor away.</summary>
        public TimeSpan FirmwareUpdateDuration { get; set; } = TimeSpan.FromMilliseconds(200);

        public EventWindowHandler WindowHandler { get; } = new EventWindowHandler();
        public ICameraHandlerV2 CameraHandler => _cameraHandler;
        ICameraHandler IDisplayControls.CameraHandler => _cameraHandler;
        public ColorPresetHandler ColorPreset { get; }
        public ITAdminHandler ITAdminHandler { get; }
        public PowerSchedulerHandler PowerSchedulerHandler { get; }
        public AudioHandler AudioHandler { get; }
        public MonitorHelper? MonitorHelperInstance { get; }

        #region Virtual monitors

        public IReadOnlyList<VirtualMonitor> Monitors
        {
            get { lock (_monitors) { return _monitors.ToList(); } }
        }

        /// <summary>Plugs a monitor in (and its camera): raises the device-change events.</summary>
        public void Attach(VirtualMonitor monitor)
        {
            lock (_monitors)
            {
                _monitors.Add(monitor);
            }
            WindowHandler.RaiseDeviceChanged(DeviceType.Display, ConnectionStatus.Connected);
            if (monitor.Camera != null)
            {
                WindowHandler.RaiseDeviceChanged(DeviceType.Camera, ConnectionStatus.Connected);
            }
        }

        /// <summary>Unplugs a monitor (and its camera): raises the device-change events.</summary>
        public bool Detach(string serialNumber)
        {
            VirtualMonitor? monitor;
            lock (_monitors)
            {
                monitor = Find(serialNumber);
                if (monitor == null)
                {
                    return false;
                }
                _monitors.Remove(monitor);
                _capabilitiesRead.Remove(serialNumber);
            }
            WindowHandler.RaiseDeviceChanged(DeviceType.Display, ConnectionStatus.Disconnected);
            if (monitor.Camera != null)
            {
                WindowHandler.RaiseDeviceChanged(DeviceType.Camera, ConnectionStatus.Disconnected);
            }
            return true;
        }

        internal VirtualMonitor? Find(string serialNumber)
        {
            lock (_monitors)
            {
                return _monitors.FirstOrDefault(m => m.SerialNumber == serialNumber);
            }
        }

        internal VirtualCamera? FindCamera(string devicePath)
        {
            lock (_monitors)
            {
                return _monitors.Select(m => m.Camera).FirstOrDefault(c => c != null && c.DevicePath == devicePath);
            }
        }

        private VCPErrorCode Read(string serialNumber, VCPMasterFunction feature, out int value)
        {
            value = -1;
            return Find(serialNumber)?.Read(feature, out value) ?? VCPErrorCode.NotSupported;
        }

        private VCPErrorCode Read(string serialNumber, VCPMasterFunction feature, out VCPSubFunction value)
        {
            var result = Read(serialNumber, feature, out int raw);
            value = result == VCPErrorCode.Success ? (VCPSubFunction)raw : VCPSubFunction.NotSupported;
            return result;
        }

        internal VCPErrorCode Write(string serialNumber, VCPMasterFunction feature, int value)
        {
            return Find(serialNumber)?.Write(feature, value) ?? VCPErrorCode.NotSupported;
        }

        #endregion

        #region IDisplayControls

        public void Initialize(string applicationName)
        {
            _application = applicationName;
        }

        public void DeInitialize()
        {
            _application = null;
        }

        public List<MonitorInfo> GetDisplaysWithDetails()
        {
            if (_application == null)
            {
                return new List<MonitorInfo>();
            }
            lock (_monitors)
            {
                return _monitors.Select(m => m.Info).ToList();
            }
        }

        /// <summary>Reads the monitor's capabilities; GetSupportedFeatures answers only after it.</summary>
        public void FillVCPBasedDetails(string serialNumber)
        {
            lock (_monitors)
            {
                if (Find(serialNumber) != null)
                {
                    _capabilitiesRead.Add(serialNumber);
                }
            }
        }

        public bool IsDisplayReady(string serialNumber)
        {
            return Find(serialNumber)?.IsReady == true;
        }

        public bool GetFirmwareVersion(string serialNumber, out string version)
        {
            version = Find(serialNumber)?.FirmwareVersion ?? string.Empty;
            return version.Length > 0;
        }

        public bool GetAvailableFirmwareVersion(string serialNumber, out string version)
        {
            version = Find(serialNumber)?.AvailableFirmwareVersion ?? string.Empty;
            return version.Length > 0;
        }

        /// <summary>Flashes the available firmware: the monitor leaves and comes back with the new version.</summary>
        public bool UpdateFirmware(string serialNumber)
        {
            var monitor = Find(serialNumber);
            if (monitor == null || string.IsNullOrEmpty(monitor.AvailableFirmwareVersion))
            {
                return false;
            }
            monitor.IsReady = false;
            WindowHandler.RaiseDeviceChanged(DeviceType.Display, ConnectionStatus.Disconnected);
            Thread.Sleep(FirmwareUpdateDuration);
            monitor.FirmwareVersion = monitor.AvailableFirmwareVersion;
            monitor.IsReady = true;
            WindowHandler.RaiseDeviceChanged(DeviceType.Display, ConnectionStatus.Connected);
            return true;
        }

        #endregion

        #region IDisplayControlsV2

        public List<VCPMasterFeature>? GetSupportedFeatures(string serialNumber)
        {
            lock (_monitors)
            {
                return _capabilitiesRead.Contains(serialNumber) ? Find(serialNumber)?.Capabilities() : null;
            }
        }

        public bool IsFeatureSupported(string serialNumber, VCPMasterFunction feature) =>
            GetSupportedFeatures(serialNumber)?.Any(f => f.MasterFeature == feature) == true;

        public VCPErrorCode GetBrightness(string serialNumber, out int value) => Read(serialNumber, VCPMasterFunction.ImageControl_Backlight, out value);
        public VCPErrorCode SetBrightness(string serialNumber, int value) => Write(serialNumber, VCPMasterFunction.ImageControl_Backlight, value);
        public VCPErrorCode GetContrast(string serialNumber, out int value) => Read(serialNumber, VCPMasterFunction.ImageControl_Contrast, out value);
        public VCPErrorCode SetContrast(string serialNumber, int value) => Write(serialNumber, VCPMasterFunction.ImageControl_Contrast, value);
        public VCPErrorCode GetSharpness(string serialNumber, out int value) => Read(serialNumber, VCPMasterFunction.ImageControl_Sharpness, out value);
        public VCPErrorCode SetSharpness(string serialNumber, int value) => Write(serialNumber, VCPMasterFunction.ImageControl_Sharpness, value);
        public VCPErrorCode GetDynamicContrast(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.ImageControl_DFC_OSD, out value);
        public VCPErrorCode SetDynamicContrast(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.ImageControl_DFC_OSD, (int)value);
        public VCPErrorCode GetBlackStretch(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.ImageControl_BlackLevel, out value);
        public VCPErrorCode SetBlackStretch(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.ImageControl_BlackLevel, (int)value);
        public VCPErrorCode GetConferencingMode(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.CameraTrackingControl_ConferencingMode, out value);
        public VCPErrorCode SetConferencingMode(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.CameraTrackingControl_ConferencingMode, (int)value);
        public VCPErrorCode GetHDRSettings(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.HDRModes, out value);
        public VCPErrorCode SetHDRSettings(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.HDRModes, (int)value);
        public VCPErrorCode GetInputSelect(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.InputSelection, out value);
        public VCPErrorCode SetInputSelect(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.InputSelection, (int)value);
        public VCPErrorCode GetHotPlugDetection(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.HotPlugDetection, out value);
        public VCPErrorCode SetHotPlugDetection(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.HotPlugDetection, (int)value);
        public VCPErrorCode GetUSBCConfiguration(string serialNumber, out VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.UsbcConfigurationStatus, out value);
        public VCPErrorCode SetUSBCConfiguration(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.UsbcConfigurationStatus, (int)value);
        public VCPErrorCode GetPowerMode(string serialNumber, ref VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.StandbyMode, out value);
        public VCPErrorCode SetPowerMode(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.StandbyMode, (int)value);
        public VCPErrorCode GetCurrentDisplayPortMode(string serialNumber, ref VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.UsbcExpansionPortSetting, out value);
        public VCPErrorCode SetDisplayPortMode(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.UsbcExpansionPortSetting, (int)value);
        public VCPErrorCode GetResponseTime(string serialNumber, ref VCPSubFunction value) => Read(serialNumber, VCPMasterFunction.ResponseTime, out value);
        public VCPErrorCode SetResponseTime(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.ResponseTime, (int)value);
        public VCPErrorCode SetWebCamStatus(string serialNumber, VCPSubFunction value) => Write(serialNumber, VCPMasterFunction.UserUsbConnectivity, (int)value);

        public VCPErrorCode GetWebCamStatus(string serialNumber, out WebCamStatus status)
        {
            var result = Read(serialNumber, VCPMasterFunction.UserUsbConnectivity, out VCPSubFunction value);
            status = value == VCPSubFunction.NVCPCODE_STATUS_WEBCAM_OFF ? WebCamStatus.WEBCAM_STATUS_OFF : WebCamStatus.WEBCAM_STATUS_ON;
            return result;
        }

        public VCPErrorCode IsHdrOsdVcpAvailable(string serialNumber, out bool available)
        {
            var monitor = Find(serialNumber);
            available = monitor?.Supports(VCPMasterFunction.HDRModes) == true;
            return monitor == null ? VCPErrorCode.NotSupported : VCPErrorCode.Success;
        }

        public VCPErrorCode GetSupportedInputSourceValues(string serialNumber, out List<VCPSubFunction>? values)
        {
            values = Find(serialNumber)?.AcceptedValues(VCPMasterFunction.InputSelection);
            return values == null ? VCPErrorCode.NotSupported : VCPErrorCode.Success;
        }

        public VCPErrorCode GetSupportedSplitScreenModes(string serialNumber, out List<VCPSubFunction> values)
        {
            var monitor = Find(serialNumber);
            values = monitor?.SplitScreenModes.ToList() ?? new List<VCPSubFunction>();
            return values.Count == 0 ? VCPErrorCode.NotSupported : VCPErrorCode.Success;
        }

        public VCPErrorCode GetCurrentSplitScreenMode(string serialNumber, out VCPSubFunction value)
        {
            var monitor = Find(serialNumber);
            value = monitor?.SplitScreenMode ?? VCPSubFunction.SplitScreenNotActiveValue;
            return monitor == null || monitor.SplitScreenModes.Count == 0 ? VCPErrorCode.NotSupported : VCPErrorCode.Success;
        }

        public VCPErrorCode SetSplitScreenMode(string serialNumber, VCPSubFunction value)
        {
            var monitor = Find(serialNumber);
            if (monitor == null || !monitor.SplitScreenModes.Contains(value))
            {
                return VCPErrorCode.NotSupported;
            }
            monitor.SplitScreenMode = value;
            return VCPErrorCode.Success;
        }

        public VCPErrorCode SetAudioMenuStatus(string serialNumber, VCPSubFunction value)
        {
            var monitor = Find(serialNumber);
            if (monitor == null || (value != VCPSubFunction.NVCPCODE_STATUS_AUDIO_MENU_ON && value != VCPSubFunction.NVCPCODE_STATUS_AUDIO_MENU_OFF))
            {
                return VCPErrorCode.NotSupported;
            }
            monitor.AudioMenuStatus = value;
            return VCPErrorCode.Success;
        }

        public VCPErrorCode GetPersistentUSBCInputState(string serialNumber, out OnOffStatus status)
        {
            var state = Find(serialNumber)?.PersistentUsbcInputState;
            status = state ?? OnOffStatus.OFF;
            return state.HasValue ? VCPErrorCode.Success : VCPErrorCode.NotSupported;
        }

        public VCPErrorCode SetPersistentUSBCInputState(string serialNumber, OnOffStatus status)
        {
            var monitor = Find(serialNumber);
            if (monitor?.PersistentUsbcInputState == null)
            {
                return VCPErrorCode.NotSupported;
            }
            monitor.PersistentUsbcInputState = status;
            return VCPErrorCode.Success;
        }

        public VCPErrorCode GetBackLightHours(string serialNumber, out int hours)
        {
            var monitor = Find(serialNumber);
            hours = monitor?.BacklightHours ?? 0;
            return monitor == null ? VCPErrorCode.NotSupported : VCPErrorCode.Success;
        }

        /// <summary>The monitor's power draw, which follows its backlight level.</summary>
        public VCPErrorCode GetPowerConsumption(string serialNumber, out string value)
        {
            value = string.Empty;
            var monitor = Find(serialNumber);
            if (monitor == null || !monitor.Supports(VCPMasterFunction.ImageControl_DFC_GA))
            {
                return VCPErrorCode.NotSupported;
            }
            var result = monitor.Read(VCPMasterFunction.ImageControl_Backlight, out int backlight);
            if (result == VCPErrorCode.Success)
            {
                value = (8 + backlight * 0.2).ToString("0.0", CultureInfo.InvariantCulture) + " W";
            }
            return result;
        }

        public VCPErrorCode GetMACAddress(string serialNumber, out string address)
        {
            address = Find(serialNumber)?.MacAddress ?? string.Empty;
            return address.Length > 0 ? VCPErrorCode.Success : VCPErrorCode.NotSupported;
        }

        public VCPErrorCode ExecuteFactoryReset(string serialNumber, string? cameraPath)
        {
            var monitor = Find(serialNumber);
            if (monitor == null || !monitor.Supports(VCPMasterFunction.FactoryReset))
            {
                return VCPErrorCode.NotSupported;
            }
            monitor.FactoryReset();
            if (cameraPath != null)
            {
                FindCamera(cameraPath)?.Reset();
            }
            return VCPErrorCode.Success;
        }

        public bool GetResolution(string serialNumber, out string resolution)
        {
            resolution = Find(serialNumber)?.Resolution ?? string.Empty;
            return resolution.Length > 0;
        }

        public bool GetFrequency(string serialNumber, out string frequency)
        {
            frequency = Find(serialNumber)?.Frequency ?? string.Empty;
            return frequency.Length > 0;
        }

        public bool GetSupportedResolutionFrequencyCollection(string serialNumber, out Dictionary<int, List<string>> modes)
        {
            var monitor = Find(serialNumber);
            modes = monitor?.Modes.ToDictionary(m => m.Key, m => m.Value.ToList()) ?? new Dictionary<int, List<string>>();
            return modes.Count > 0;
        }

        /// <summary>Switches the display mode if the monitor has it; raises the display-mode change.</summary>
        public ErrorCode SetResolutionAndFrequency(string serialNumber, string resolution, int frequency)
        {
            var monitor = Find(serialNumber);
            if (monitor == null || !monitor.Modes.TryGetValue(frequency, out var resolutions) || !resolutions.Contains(resolution))
            {
                return ErrorCode.InvalidParameter;
            }
            monitor.Resolution = resolution;
            monitor.Frequency = frequency.ToString(CultureInfo.InvariantCulture);
            WindowHandler.RaiseDisplayModeChanged();
            return ErrorCode.None;
        }

        #endregion
    }
}
