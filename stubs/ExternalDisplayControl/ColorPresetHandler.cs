// Stand-in for the monitor-control kit's colour-preset handler (DisplayControlsV2.ColorPreset):
// the colour preset and the custom RGB gains of a monitor.
using System.Collections.Generic;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace IXVEVO.ExternalDisplayControl
{
    public class ColorPresetHandler
    {
        private readonly DisplayControlsV2 _controls;

        internal ColorPresetHandler(DisplayControlsV2 controls)
        {
            _controls = controls;
        }

        public bool GetSupportedColorPresetValues(string serialNumber, out List<VCPSubFunction>? values)
        {
            values = _controls.Find(serialNumber)?.AcceptedValues(VCPMasterFunction.RGBColour_ColorPreset);
            return values != null;
        }

        public VCPErrorCode GetColorPresetValue(string serialNumber, out VCPSubFunction value)
        {
            value = VCPSubFunction.INVALID_VALUE;
            var monitor = _controls.Find(serialNumber);
            if (monitor == null)
            {
                return VCPErrorCode.NotSupported;
            }
            var result = monitor.Read(VCPMasterFunction.RGBColour_ColorPreset, out int raw);
            if (result == VCPErrorCode.Success)
            {
                value = (VCPSubFunction)raw;
            }
            return result;
        }

        public VCPErrorCode SetColorPresetValue(string serialNumber, VCPSubFunction value) =>
            _controls.Write(serialNumber, VCPMasterFunction.RGBColour_ColorPreset, (int)value);

        /// <summary>Gain of one colour (CUSTOM_COLOR_RED, _GREEN or _BLUE).</summary>
        public VCPErrorCode GetRGBGainValue(string serialNumber, VCPMasterFunction colour, out int gain)
        {
            gain = -1;
            return _controls.Find(serialNumber)?.Read(colour, out gain) ?? VCPErrorCode.NotSupported;
        }

        public VCPErrorCode SetRGBGainValue(string serialNumber, VCPMasterFunction colour, int gain) =>
            _controls.Write(serialNumber, colour, gain);
    }
}
