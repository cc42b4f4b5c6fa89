// Stand-in for the monitor-control kit's VCPMasterFunction: a monitor feature (VCP code).
// The codes are the stand-in's own: MCCS codes where MCCS has one, 0xE0 and up for HP's own features,
// and codes above 0xFF for what the kit lists as features without being VCP codes. None is 0.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum VCPMasterFunction
    {
        NewControlValue = 0x02,
        FactoryReset = 0x04,
        ImageControl_Backlight = 0x10,
        ImageControl_Contrast = 0x12,
        RGBColour_ColorPreset = 0x14,
        RGBColour_Red = 0x16,
        CUSTOM_COLOR_RED = RGBColour_Red,
        RGBColour_Green = 0x18,
        CUSTOM_COLOR_GREEN = RGBColour_Green,
        RGBColour_Blue = 0x1A,
        CUSTOM_COLOR_BLUE = RGBColour_Blue,
        InputSelection = 0x60,
        SystemVolume = 0x62,
        ImageControl_Sharpness = 0x87,
        ImageControl_BlackLevel = 0x92,
        StandbyMode = 0xD6,
        ImageControl_DFC_OSD = 0xE0,
        ImageControl_DFC_GA = 0xE1,
        HotPlugDetection = 0xE2,
        PipToggleModeWithHotPlug = 0xE3,
        PowerControl_AutoStandbyWhenNoSignal = 0xE4,
        AINoiseCancellationSelection = 0xE5,
        AudioSoundModePreset = 0xE6,
        CameraTrackingControl_ConferencingMode = 0xE7,
        AdminUsbConnectivity = 0xE8,
        UserUsbConnectivity = 0xE9,
        UsbcConfigurationStatus = 0xEA,
        UsbcExpansionPortSetting = 0xEB,
        HDRModes = 0xEC,
        ResponseTime = 0xED,
        AutoBrightness = 0xEE,
        CAMERAS_LIST = 0x100,
    }
}
