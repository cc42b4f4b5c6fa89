/*
 * Lists the display features the code can name, each tagged with a readable label through the
 * System.ComponentModel Description attribute. No member sets an explicit value, so each member's
 * number is its position: Brightness is 0, Contrast 1, and so on down to Unknown. That makes the
 * order part of the contract wherever these numbers are stored or compared, while the Description
 * strings give each feature a separate text form.
 */
using System.ComponentModel;

namespace DisplayManagerCore.Defines
{
    public enum FeatureName
    {
        /// <summary>
        /// First member, so its implicit value is 0; inserting a member above any entry renumbers
        /// every entry after it.
        /// </summary>
        [Description("Display Brightness")]
        Brightness,
        [Description("Display Contrast")]
        Contrast,
        [Description("Display Sharpness")]
        Sharpness,
        [Description("Display Black Stretch")]
        BlackStretch,
        [Description("Display Dynamic Contrast")]
        DynamicContrast,
        [Description("Display Input Source")]
        InputSource,
        /// <summary>
        /// The Description text here is "Display Traditional", not text built from the member name,
        /// so any lookup by description must use that exact string.
        /// </summary>
        [Description("Display Traditional")]
        ColorPreset,
        [Description("Display Power Consumption")]
        PowerConsumption,
        [Description("Display Custom RGB")]
        CustomRGB,

        /// <summary>
        /// The red, green and blue channels follow CustomRGB as three separate members, each with
        /// its own label.
        /// </summary>
        [Description("Display Color Preset Red")]
        CustomRed,
        [Description("Display Color Preset Green")]
        CustomGreen,
        [Description("Display Color Preset Blue")]
        CustomBlue,
        [Description("Display Auto Switch Input Source")]
        AutoSwitchInputSource,
        [Description("Display Hot Plug Detection")]
        HotPlugDetection,
        [Description("Display Power Mode")]
        PowerMode,
        [Description("Display Cameras List")]
        CamerasList,
        /// <summary>
        /// This combined entry and the separate Resolution and RefreshRate members below are
        /// distinct features with distinct labels.
        /// </summary>
        [Description("Display Resolution and Refresh Rate")]
        ResolutionAndRefreshRate,
        [Description("Display Resolution")]
        Resolution,
        [Description("Display Refresh Rate")]
        RefreshRate,
        [Description("Display Resolution and Refresh Rate Cloud")]
        ResolutionAndRefreshRateCloud,
        [Description("Display Speaker Volume")]
        SystemVolume,
        [Description("Display Speaker Mute")]
        SystemMute,
        [Description("Display AI Noise Cancellation")]
        AINoiseCancellation,
        [Description("Display Hardware Revision")]
        HardwareRevision,
        /// <summary>
        /// Unlike its neighbours, this label starts with "Device Info" instead of "Display".
        /// </summary>
        [Description("Device Info Main MAC Address")]
        MacAddress,
        [Description("Display Response Time")]
        ResponseTime,
        [Description("Display Auto Sleep")]
        AutoSleep,

        [Description("Display Factory Reset")]
        FactoryReset,
        [Description("Display USB-C Configuration Status")]
        UsbcConfigurationStatus,
        [Description("Display Auto-Brightness")]
        AutoBrightness,
        [Description("Display HDR")]
        HDR,
        /// <summary>
        /// PowerScheduler is followed by six Scheduler members, for action, start time, occurrence,
        /// end date-time, days and enable.
        /// </summary>
        [Description("Display Power Scheduler")]
        PowerScheduler,
        [Description("Display Scheduler Action")]
        SchedulerAction,
        [Description("Display Scheduler Start Time")]
        SchedulerTime,
        [Description("Display Scheduler Occurrence")]
        SchedulerOccurrence,
        [Description("Display Scheduler End Date Time")]
        SchedulerEndDateTime,
        [Description("Display Scheduler Days")]
        SchedulerDays,
        [Description("Display Scheduler Enable")]
        SchedulerEnable,
        [Description("Display Port Mode")]
        PortMode,
        [Description("Display Audio Preset")]
        AudioPreset,
        [Description("Display Conferencing Mode")]
        ConferencingMode,
        [Description("Display Persistent USB-C Input State")]
        PersistentUSBCInputState,

        /// <summary>
        /// ITAdmin Disable Display Camera Stream
        /// </summary>
        [Description("Display Disable Display Camera")]
        ITAdminDisableDisplayCamera,
        /// <summary>
        /// Disable Display Camera Stream
        /// </summary>
        [Description("Display Disable Camera Stream")]
        DisableDisplayCamera,
        /// <summary>
        /// Disable Display Speaker Stream
        /// </summary>
        [Description("Display Disable Display Speaker")]
        DisableDisplaySpeaker,
        /// <summary>
        /// ITAdmin Disable Display Audio Menu
        /// </summary>
        [Description("Display IT Admin Disable Display Audio Menu")]
        ITAdminDisableDisplayAudioMenu,
        /// <summary>
        /// Disable Display Audio Menu
        /// </summary>
        [Description("Display Disable Display Audio Menu")]
        DisableDisplayAudioMenu,

        [Description("Display Backlight Hours")]
        BacklightHours,

        [Description("Display Split Screen Mode")]
        SplitScreen,
        /// <summary>
        /// NewControlValue sits just before Unknown; adding features at this point leaves every
        /// earlier number unchanged and shifts only Unknown.
        /// </summary>
        [Description("Display New Control Value")]
        NewControlValue,

        /// <summary>
        /// Last member, so it holds the highest implicit value, and that value moves whenever a
        /// member is added anywhere before it.
        /// </summary>
        [Description("Unknown")]
        Unknown
    }
}
