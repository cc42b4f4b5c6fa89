// Stand-in's own model (not part of the kit): one monitor held in memory, with its VCP features
// (current value, accepted values or range), firmware, display modes, IT-admin locks, power schedule
// and built-in camera. DisplayControlsV2 answers every get and set from it. A test or the example
// changes a value "on the monitor's own menu" with ChangeFromMenu.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Model;

namespace IXVEVO.ExternalDisplayControl
{
    public class VirtualMonitor
    {
        private sealed class Register
        {
            public int Value;
            public int Default;
            public int Max;
            public List<VCPSubFunction>? Values;
        }

        private readonly Dictionary<VCPMasterFunction, Register> _registers = new Dictionary<VCPMasterFunction, Register>();
        internal readonly object Sync = new object();

        public VirtualMonitor(string serialNumber, string name, string productCode = "3B4C", string manufacturer = "HPN")
        {
            Info = new MonitorInfo
            {
                SerialNumber = serialNumber,
                Manufacturer = manufacturer,
                ProductCodeIDString = productCode,
                UserFriendlyName = name,
                FirmwareInfo = new FirmwareInfo { HWRevision = "A00" },
            };
        }

        public MonitorInfo Info { get; }
        public string SerialNumber => Info.SerialNumber;
        public string FirmwareVersion { get; set; } = "1.0.0";
        /// <summary>The newest firmware that the vendor publishes for this monitor; empty when none.</summary>
        public string AvailableFirmwareVersion { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public int BacklightHours { get; set; }
        /// <summary>False while the monitor does not answer DDC/CI.</summary>
        public bool IsReady { get; set; } = true;
        public VirtualCamera? Camera { get; set; }

        /// <summary>Display modes: refresh rate to resolutions ("WxH").</summary>
        public Dictionary<int, List<string>> Modes { get; } = new Dictionary<int, List<string>>();
        public string Resolution { get; set; } = string.Empty;
        public string Frequency { get; set; } = string.Empty;

        public List<VCPSubFunction> SplitScreenModes { get; } = new List<VCPSubFunction>();
        public VCPSubFunction SplitScreenMode { get; set; } = VCPSubFunction.SplitScreenNotActiveValue;
        public OnOffStatus? PersistentUsbcInputState { get; set; }

        public bool HasItAdminSpeaker { get; set; }
        public bool HasItAdminWebcam { get; set; }
        public VCPSubFunction ItAdminSpeakerStatus { get; set; } = VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_SUPPORT_INTERNAL_SPEAKER_ON;
        public VCPSubFunction ItAdminAudioMenuStatus { get; set; } = VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_ENABLED;
        public VCPSubFunction AudioMenuStatus { get; set; } = VCPSubFunction.NVCPCODE_STATUS_AUDIO_MENU_ON;

        /// <summary>The power schedule as the kit reports it: action, time, occurrence, end date, days; null when none.</summary>
        public ArrayList? Schedule { get; set; }

        /// <summary>Adds a continuous feature (0..max).</summary>
        public VirtualMonitor Continuous(VCPMasterFunction feature, int value, int max)
        {
            _registers[feature] = new Register { Value = value, Default = value, Max = max };
            return this;
        }

        /// <summary>Adds a feature that takes one of the given values.</summary>
        public VirtualMonitor NonContinuous(VCPMasterFunction feature, VCPSubFunction value, params VCPSubFunction[] values)
        {
            _registers[feature] = new Register { Value = (int)value, Default = (int)value, Values = values.ToList() };
            return this;
        }

        public bool Supports(VCPMasterFunction feature)
        {
            lock (Sync)
            {
                return _registers.ContainsKey(feature);
            }
        }

        /// <summary>The capabilities as the kit lists them.</summary>
        public List<VCPMasterFeature> Capabilities()
        {
            lock (Sync)
            {
                return _registers.Select(r => new VCPMasterFeature { MasterFeature = r.Key, SubFeatures = r.Value.Values?.ToList() }).ToList();
            }
        }

        public List<VCPSubFunction>? AcceptedValues(VCPMasterFunction feature)
        {
            lock (Sync)
            {
                return _registers.TryGetValue(feature, out var register) ? register.Values?.ToList() : null;
            }
        }

        /// <summary>The current value of a feature (-1 when the monitor lacks it).</summary>
        public int Value(VCPMasterFunction feature)
        {
            return Read(feature, out int value) == VCPErrorCode.Success ? value : -1;
        }

        internal VCPErrorCode Read(VCPMasterFunction feature, out int value)
        {
            lock (Sync)
            {
                value = -1;
                if (!IsReady)
                {
                    return VCPErrorCode.VCPCODE_STATUS_FAIL_READ_DATA_ERROR;
                }
                if (!_registers.TryGetValue(feature, out var register))
                {
                    return VCPErrorCode.NotSupported;
                }
                value = register.Value;
                return VCPErrorCode.Success;
            }
        }

        /// <summary>Writes a feature; refuses a value outside its accepted values or range.</summary>
        internal VCPErrorCode Write(VCPMasterFunction feature, int value)
        {
            lock (Sync)
            {
                if (!IsReady)
                {
                    return VCPErrorCode.VCPCODE_STATUS_FAIL_WRITE_DATA_ERROR;
                }
                if (!_registers.TryGetValue(feature, out var register))
                {
                    return VCPErrorCode.NotSupported;
                }
                bool accepted = register.Values != null ? register.Values.Contains((VCPSubFunction)value) : value >= 0 && value <= register.Max;
                if (!accepted)
                {
                    return VCPErrorCode.VCPCODE_STATUS_FAIL_WRITE_DATA_ERROR;
                }
                register.Value = value;
                return VCPErrorCode.Success;
            }
        }

        /// <summary>
        /// A change made with the monitor's own buttons and on-screen menu: the value changes and the monitor
        /// flags it in its New Control Value feature (MCCS 0x02), as a monitor does.
        /// </summary>
        public bool ChangeFromMenu(VCPMasterFunction feature, int value)
        {
            lock (Sync)
            {
                if (Write(feature, value) != VCPErrorCode.Success)
                {
                    return false;
                }
                Write(VCPMasterFunction.NewControlValue, (int)VCPSubFunction.MessageControlValues);
                return true;
            }
        }

        /// <summary>Restores every feature to the value it had when the monitor was made.</summary>
        internal void FactoryReset()
        {
            lock (Sync)
            {
                foreach (var register in _registers.Values)
                {
                    register.Value = register.Default;
                }
                ItAdminAudioMenuStatus = VCPSubFunction.NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_ENABLED;
                AudioMenuStatus = VCPSubFunction.NVCPCODE_STATUS_AUDIO_MENU_ON;
            }
        }

        /// <summary>A conferencing monitor with the features DisplayManagerCore knows, optionally with its camera.</summary>
        public static VirtualMonitor Sample(string serialNumber, string name, bool withCamera)
        {
            var monitor = new VirtualMonitor(serialNumber, name)
            {
                FirmwareVersion = "1.0.4",
                MacAddress = "A4-5D-36-12-34-56",
                BacklightHours = 1234,
                Resolution = "2560x1440",
                Frequency = "60",
                PersistentUsbcInputState = OnOffStatus.OFF,
                HasItAdminSpeaker = true,
                HasItAdminWebcam = withCamera,
            };
            monitor.Modes[60] = new List<string> { "2560x1440", "1920x1080", "1280x720" };
            monitor.Modes[59] = new List<string> { "1920x1080" };
            monitor.Modes[75] = new List<string> { "1920x1080" };
            monitor.SplitScreenModes.AddRange(new[] { VCPSubFunction.SplitScreenOff, VCPSubFunction.SplitScreenPip, VCPSubFunction.SplitScreenPbp });
            monitor.SplitScreenMode = VCPSubFunction.SplitScreenOff;

            const VCPSubFunction Off = VCPSubFunction.FeatureOff, On = VCPSubFunction.FeatureOn;
            monitor
                .NonContinuous(VCPMasterFunction.NewControlValue, VCPSubFunction.NoNewControlValue, VCPSubFunction.NoNewControlValue, VCPSubFunction.MessageControlValues)
                .Continuous(VCPMasterFunction.FactoryReset, 0, 1)
                .Continuous(VCPMasterFunction.ImageControl_Backlight, 50, 100)
                .Continuous(VCPMasterFunction.ImageControl_Contrast, 70, 100)
                .NonContinuous(VCPMasterFunction.ImageControl_Sharpness, (VCPSubFunction)3, Enumerable.Range(1, 5).Select(v => (VCPSubFunction)v).ToArray())
                .NonContinuous(VCPMasterFunction.ImageControl_BlackLevel, VCPSubFunction.BlackStretchOff, VCPSubFunction.BlackStretchOff, VCPSubFunction.BlackStretchLow, VCPSubFunction.BlackStretchHigh)
                .NonContinuous(VCPMasterFunction.ImageControl_DFC_OSD, Off, Off, On)
                .Continuous(VCPMasterFunction.ImageControl_DFC_GA, 0, 0)
                .NonContinuous(VCPMasterFunction.RGBColour_ColorPreset, VCPSubFunction.NVCPCODE_COLOR_NEUTRAL,
                    VCPSubFunction.NVCPCODE_COLOR_NEUTRAL, VCPSubFunction.NVCPCODE_COLOR_WARM, VCPSubFunction.NVCPCODE_COLOR_COOL,
                    VCPSubFunction.NVCPCODE_STATUS_BAL_SRGB, VCPSubFunction.NVCPCODE_COLOR_DCI_P3,
                    VCPSubFunction.DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_1600K, VCPSubFunction.CUSTOMRGB)
                .Continuous(VCPMasterFunction.RGBColour_Red, 255, 255)
                .Continuous(VCPMasterFunction.RGBColour_Green, 255, 255)
                .Continuous(VCPMasterFunction.RGBColour_Blue, 255, 255)
                .NonContinuous(VCPMasterFunction.InputSelection, VCPSubFunction.InputHDMI1,
                    VCPSubFunction.InputDisplayPort1, VCPSubFunction.InputHDMI1, VCPSubFunction.InputHDMI2, VCPSubFunction.InputUSBC)
                .Continuous(VCPMasterFunction.SystemVolume, 30, 100)
                .NonContinuous(VCPMasterFunction.StandbyMode, VCPSubFunction.PowerModePerformance, VCPSubFunction.PowerModePerformance, VCPSubFunction.PowerModePowerSaver)
                .NonContinuous(VCPMasterFunction.HotPlugDetection, On, Off, On)
                .NonContinuous(VCPMasterFunction.PipToggleModeWithHotPlug, Off, Off, On)
                .NonContinuous(VCPMasterFunction.PowerControl_AutoStandbyWhenNoSignal, On, Off, On)
                .NonContinuous(VCPMasterFunction.AINoiseCancellationSelection, Off, Off, On)
                .NonContinuous(VCPMasterFunction.AudioSoundModePreset, VCPSubFunction.AudioMovie, VCPSubFunction.AudioMusic, VCPSubFunction.AudioMovie, VCPSubFunction.AudioVoice)
                .NonContinuous(VCPMasterFunction.UsbcConfigurationStatus, VCPSubFunction.UsbcConfigurationUSB3, VCPSubFunction.UsbcConfigurationUSB2, VCPSubFunction.UsbcConfigurationUSB3)
                .NonContinuous(VCPMasterFunction.UsbcExpansionPortSetting, VCPSubFunction.PortModeHighDataSpeed, VCPSubFunction.PortModeHighDataSpeed, VCPSubFunction.PortModeHighResolution)
                .NonContinuous(VCPMasterFunction.HDRModes, VCPSubFunction.NVCPCODE_STATUS_HDR_OFF, VCPSubFunction.NVCPCODE_STATUS_HDR_OFF, VCPSubFunction.HDR_MODE, VCPSubFunction.NVCPCODE_STATUS_HDR_1000)
                .NonContinuous(VCPMasterFunction.ResponseTime, VCPSubFunction.ResponseTimeNormal, VCPSubFunction.ResponseTimeNormal, VCPSubFunction.ResponseTimeFast, VCPSubFunction.ResponseTimeFastest)
                .NonContinuous(VCPMasterFunction.AutoBrightness, Off, Off, On);

            if (withCamera)
            {
                monitor.Camera = VirtualCamera.Sample(serialNumber);
                monitor
                    .Continuous(VCPMasterFunction.CAMERAS_LIST, 0, 0)
                    .NonContinuous(VCPMasterFunction.CameraTrackingControl_ConferencingMode, VCPSubFunction.ConferencingZoom, VCPSubFunction.ConferencingZoom, VCPSubFunction.ConferencingMicrosoftTeams)
                    .NonContinuous(VCPMasterFunction.AdminUsbConnectivity, VCPSubFunction.EnableDisplayCamera, VCPSubFunction.EnableDisplayCamera, VCPSubFunction.DisableDisplayCamera)
                    .NonContinuous(VCPMasterFunction.UserUsbConnectivity, VCPSubFunction.NVCPCODE_STATUS_WEBCAM_ON, VCPSubFunction.NVCPCODE_STATUS_WEBCAM_ON, VCPSubFunction.NVCPCODE_STATUS_WEBCAM_OFF);
            }
            return monitor;
        }
    }
}
