// Stand-in for the monitor-control kit's VCPSubFunction: one flat list of the values that the monitor
// features take. Values that callers compare as numbers keep them: -1 for "none/invalid", 0xAAAA for
// "no value, on-screen menu open", 0x1003/0x1005 for IT-admin states, 0x10CC-0x10D3 for audio modes.
// The other codes are the stand-in's own.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum VCPSubFunction
    {
        NONE = -1,
        INVALID = -1,
        Invalid = -1,
        INVALID_VALUE = -2,
        NotSupported = -3,
        SplitScreenNotActiveValue = -4,
        UsbcConfigurationStatusReaderError = -5,
        NVCPCODE_STATUS_LOADING = -6,

        // New control value (MCCS 0x02)
        NoNewControlValue = 0x01,
        MessageControlValues = 0x02,
        Error = 0xAAAA,
        OSDOpen = 0xAAAA,

        // Generic on/off features
        FeatureOff = 0x0010,
        FeatureOn = 0x0011,

        // Input sources
        InputDisplayPort1 = 0x0100,
        InputDisplayPort2 = 0x0101,
        InputHDMI1 = 0x0102,
        InputHDMI2 = 0x0103,
        InputUSBC = 0x0104,

        // Colour presets
        NVCPCODE_COLOR_NEUTRAL = 0x0200,
        NVCPCODE_COLOR_WARM = 0x0201,
        NVCPCODE_COLOR_COOL = 0x0202,
        NVCPCODE_STATUS_BAL_SRGB = 0x0203,
        NVCPCODE_COLOR_ADOBE_SRGB_MODE = 0x0204,
        NVCPCODE_STATUS_SYN_TEAM_MODE = 0x0205,
        NVCPCODE_TIME_SHIFTING = 0x0206,
        NVCPCODE_COLOR_DCI_P3 = 0x0207,
        CUSTOMRGB = 0x0208,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_1600K = 0x0210,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_1800K = 0x0211,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2000K = 0x0212,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2200K = 0x0213,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2400K = 0x0214,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2600K = 0x0215,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_2800K = 0x0216,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3000K = 0x0217,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3200K = 0x0218,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3400K = 0x0219,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3600K = 0x021A,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_3800K = 0x021B,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4000K = 0x021C,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4200K = 0x021D,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4400K = 0x021E,
        DCI_P3_SMPTE_ST431_1_2006_GAMMA_2_6_WHITE_4600K = 0x021F,

        // Black stretch
        BlackStretchOff = 0x0300,
        BlackStretchLow = 0x0301,
        BlackStretchHigh = 0x0302,

        // Power mode, port mode, USB-C configuration, response time
        PowerModePerformance = 0x0400,
        PowerModePowerSaver = 0x0401,
        PortModeHighDataSpeed = 0x0410,
        PortModeHighResolution = 0x0411,
        UsbcConfigurationUSB2 = 0x0420,
        UsbcConfigurationUSB3 = 0x0421,
        ResponseTimeNormal = 0x0430,
        ResponseTimeFast = 0x0431,
        ResponseTimeFastest = 0x0432,

        // HDR
        NVCPCODE_STATUS_HDR_OFF = 0x0500,
        HDR_MODE = 0x0501,
        NVCPCODE_STATUS_HDR_1000 = 0x0502,

        // Conferencing mode
        ConferencingZoom = 0x0600,
        ConferencingMicrosoftTeams = 0x0601,

        // Split screen
        SplitScreenOff = 0x0700,
        SplitScreenPip = 0x0701,
        SplitScreenPbp = 0x0702,
        SplitScreenDeviceBridge = 0x0703,
        SplitScreenToggle = 0x0704,
        SplitScreenSwap = 0x0705,
        SplitScreenReset = 0x0706,

        // Webcam and audio menu, for the user and the IT admin
        NVCPCODE_STATUS_WEBCAM_ON = 0x0800,
        NVCPCODE_STATUS_WEBCAM_OFF = 0x0801,
        EnableDisplayCamera = 0x0802,
        DisableDisplayCamera = 0x0803,
        NVCPCODE_STATUS_AUDIO_MENU_ON = 0x0804,
        NVCPCODE_STATUS_AUDIO_MENU_OFF = 0x0805,
        NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_ENABLED = 0x1002,
        NVCPCODE_STATUS_IT_ADMIN_AUDIO_MENU_DISABLED = 0x1003,
        NVCPCODE_STATUS_IT_ADMIN_SUPPORT_INTERNAL_SPEAKER_ON = 0x1004,
        NVCPCODE_STATUS_IT_ADMIN_SUPPORT_INTERNAL_SPEAKER_OFF = 0x1005,

        // Audio modes
        AudioMusic = 0x10CC,
        AudioMovie = 0x10CD,
        AudioVoice = 0x10CE,
        AudioMedia = 0x10CF,
        AudioHyperXGaming = 0x10D0,
        AudioCustom = 0x10D1,
        AudioDTSMusic = 0x10D2,
        AudioDTSVideo = 0x10D3,

        // Power scheduler days
        SchedulerMondayOn = 0x1100,
        SchedulerTuesdayOn = 0x1101,
        SchedulerWednesdayOn = 0x1102,
        SchedulerThursdayOn = 0x1103,
        SchedulerFridayOn = 0x1104,
        SchedulerSaturdayOn = 0x1105,
        SchedulerSundayOn = 0x1106,
        SchedulerMondayOff = 0x1110,
        SchedulerTuesdayOff = 0x1111,
        SchedulerWednesdayOff = 0x1112,
        SchedulerThursdayOff = 0x1113,
        SchedulerFridayOff = 0x1114,
        SchedulerSaturdayOff = 0x1115,
        SchedulerSundayOff = 0x1116,
    }
}
