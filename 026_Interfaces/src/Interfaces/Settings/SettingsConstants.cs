namespace LensControlService.Interfaces.Settings;

/// <summary>
/// Each constant is an exact string. Close neighbours such as "Anti Startle", "Anti-Startle" and
/// "Anti Startle 2" are three distinct values, so keep spacing, case and punctuation exactly as
/// written.
/// </summary>
public sealed class SettingsConstants
{
    /// <summary>
    /// Product firmware version setting name.
    /// </summary>
    public const string FirmwareVersionSettingName = "Firmware Version";

    /// <summary>
    /// Device Info Software Version setting name
    /// </summary>
    public const string DeviceInfoSoftwareVersionSettingName = "Device Info Version SW";

    public const string DeviceLogsSettingName = "Device Logs";
    public const string DeviceCrashSettingName = "Device Crash Reports";
    public const string AudioTestSettingName = "Audio Test";
    public const string LanguageSelectionSettingName = "Language Selection";
    public const string ChangeDevicePasswordAdminSettingName = "Change Device Password";
    public const string SimplePasswordValueSettingName = "Simple Password Value";
    public const string IfNeedOOBResultSettingName = "If Need OOB Result";
    public const string ChangePasswordSettingName = "Change password";
    public const string InstallDeviceCertificateSettingName = "Install Cert";
    public const string CreateCSRSettingName = "CreateCSR";
    public const string CreateCSRFilePathPropertyName = "FilePath";
    public const string ConfigFileSettingName = "Config File";

    public const string CustomNameSettingName = "Custom Name";
    public const string GeneralDeviceNameSettingName = "General Device Name";

    public const string WifiSettingName = "WiFi";
    public const string WifiAvailableSSIDInfoSettingName = "WiFi Available SSID Info";
    public const string WlanEnableSettingName = "WLAN Enable";
    public const string WlanCapabilitySettingName = "WLAN Capability";
    public const string NicEnableSettingName = "NIC Enable";
    public const string WlanStaMacSettingName = "WLAN STA MAC";
    public const string WlanApMacSettingName = "WLAN AP MAC";
    public const string WlanStaIpSettingName = "WLAN STA IP";
    public const string WlanModeSettingName = "WLAN Mode";
    public const string DockSsidSettingName = "Dock SSID";
    public const string RouterSsidSettingName = "Router SSID";
    public const string WifiClearSettingName = "WiFi Clear";
    public const string WifiRouterConnectSettingName = "WiFi Router Connect";

    public const string TransparencyModeSettingName = "Transparency Mode";

    public const string AncModeSettingName = "ANC Mode";

    public const string AncTransparencyStateSettingName = "ANC Transparency State";

    /// <summary>
    /// These are suffixes, not full names. They only form a setting name once joined to a base
    /// name, so searching for a whole name will not find them.
    /// </summary>
    public const string AncOrTransparencyModeAdvancedSuffix = "Advanced";
    public const string AncOrTransparencyModeBoolSuffix = "Bool";

    /// <summary>
    /// The constant's name and its value differ. The text actually used is "Multiband Expander", so
    /// search for that string when tracing this setting.
    /// </summary>
    public const string CloseConversationLimitingSettingName = "Multiband Expander";

    public const string ProvisioningDeviceIdSettingName = "Provisioning Device Id";
    public const string ProvisionServerSettingName = "Provision Server";
    public const string CustomButtonSettingName = "Custom Button";
    public const string CustomButtonProviderSettingName = "Custom Button Provider";
    public const string CustomButtonBehaviorSettingName = "Custom Button Behavior";
    /// <summary>
    /// BT460 firmware.
    /// </summary>
    public const string AntiStartleStandardSettingName = "Anti Startle";
    /// <summary>
    /// legacy, don't think this exists anymore.
    /// </summary>
    public const string AntiStartleEnhancedSettingName = "Anti-Startle";
    /// <summary>
    /// BT560 firmware.
    /// </summary>
    public const string AntiStartleCombinedSettingName = "Anti Startle 2";

    public const string CustomButtonMicrosoftTeamsRunningStateSettingName =
        "Custom Button Microsoft Teams Running State";

    public const string FavoritesSettingName = "Favorites";

    public const string InstaDockClearSettingName = "InstaDock Clear";

    public const string SingleFrameCaptureSettingName = "Single Frame Capture";

    public const string PresenterTrackingFrameCaptureSettingName = "Presenter Tracking Frame Capture";

    public const string GetPcmSnapshotDataSettingName = "Get PCM Snapshot Data";

    public const string DockTimeSettingName = "Dock Time";

    public const string GetCurrentPortConfigSettingName = "Get Current Port Config";

    public const string GetSnapshotDataSettingName = "Get Snapshot Data";


    public const string MuteReminderSettingName = "Mute Reminder";

    /// <summary>
    /// Setting sent by or to peripheral devices, particularly Bluetooth phones in the case of Norsafen/Valnenex, for how long to wait after mute is engaged or unengaged to provide an audible mute reminder tone into the active inbound audio stream (to remote parties).
    /// </summary>
    public const string MuteReminderTimeSettingName = "Mute Reminder Time";

    /// <summary>
    /// A compound setting whose value carries the fields named below. Those field names, like the
    /// trigger and operation values further down, are lower case with underscores.
    /// </summary>
    public const string MuteReminderCompoundSettingName = "Mute Reminder Compound";
    public const string MuteReminderCompoundTrigger = "trigger";
    public const string MuteReminderCompoundOperationWhenTimed = "operation_when_timed";
    public const string MuteReminderCompoundOperationWhenVoice = "operation_when_voice_activated";
    public const string MuteReminderCompoundInterval = "interval";

    public const string IncomingCallSettingName = "Incoming Call";
    public const string AnsweringCallSettingName = "Answering Call";
    public const string ActiveAudioToneSettingName = "Active Audio Tone";

    public const string HoldReminderSettingName = "Hold Reminder";

    public const string CallsSettingName = "Calls";
    public const string ManageAllSettingName = "Manage All";
    public const string ConnectionSettingName = "Connection";

    public const string ConnectionIndicationSettingName = "Connection Indication";

    /// <summary>
    /// Same text as TrackingModeSettingValueOff and AntiStartleCombinedOffValue. Changing one of
    /// these leaves the others as they are.
    /// </summary>
    public const string OffSettingValue = "Off";
    public const string VoiceSettingValue = "Voice";

    public const string WearingSensorSettingName = "Wearing Sensor";
    public const string ActiveCallAudioSettingName = "Active Call Audio";
    public const string AutoAnswerSettingName = "Auto-Answer";
    public const string AutoPauseMusicSettingName = "Auto-Pause Music";

    /// <summary>
    /// Same text as AnsweringCallSettingName. Both constants name one setting, so swapping one for
    /// the other changes nothing at runtime.
    /// </summary>
    public const string AnsweringCallsSettingName = "Answering Call";

    public const string AnswerIgnoreSettingName = "Answer/Ignore";

    /// <summary>
    /// Value for quick start hyperlink, to instruct the user how to start using the device. This is pulled from the database.
    /// </summary>
    public const string QuickStartUrlSettingName = "Quick Start URL";

    /// <summary>
    /// Value for User Guide hyperlink, to instruct the user in pairing or using the device. This is pulled from the database.
    /// </summary>
    public const string UserGuideUrlSettingName = "User Guide URL";

    /// <summary>
    /// Restore Defaults Command
    /// </summary>
    public const string RestoreDefaultsSettingName = "Restore Defaults";

    /// <summary>
    /// Command to restart the device when its functionality gets stuck or seems to stop responding
    /// </summary>
    public const string RestartDeviceSettingName = "Restart Device";

    /// <summary>
    /// Command to reboot the device
    /// </summary>
    public const string RebootDeviceSettingName = "Reboot";

    /// <summary>
    /// Command to factory reset the device
    /// </summary>
    public const string FactoryResetSettingName = "Factory Reset";

    /// <summary>
    /// The value text is "Enable Password Value". Search for that, not for "Admin Password".
    /// </summary>
    public const string AdminPasswordSettingName = "Enable Password Value";

    #region Fremont

    public const string OldPasswordSettingName = "Old password";
    public const string NewPasswordSettingName = "New password";

    #endregion

    #region CALLU-21

    public const string AutoLockCallButtonModeSettingName = "Auto-Lock Call Button Mode";

    #endregion

    #region OUTDFAC-175

    public const string SingularBatteryInfoSettingName = "Singular Battery Info";
    public const string LeftEarbudBatteryInfoSettingName = "Left Earbud Battery Info";

    public const string RightEarbudBatteryInfoSettingName = "Right Earbud Battery Info";

    public const string BatteryLevelSettingName = "Level";
    public const string BatteryChargingSettingName = "Charging";

    public const string WifiStatusSettingName = "WiFi Status";

    public const string NoiseExposureSettingName = "Noise Exposure";

    public const string HoursOnPhonePerDaySettingName = "Hours on Phone Per Day";

    public const string EarCushionSettingName = "Ear Cushion Type";

    #endregion

    #region TC10 settings. CALLU-9

    public const string BluetoothEnable = "Bluetooth Enable";

    public const string InstaDockEnableSettingName = "InstaDock Enable";

    /// <summary>
    /// Device (currently TC10 only) setting that limits the distance of the 'instaConnect' audio/video processing zone immediately around an InstaDock or InstaMeet device.
    /// </summary>
    public const string InstaDockDistanceSettingName = "InstaDock Distance";

    public const string BluetoothAutopairEnable = "Bluetooth Autopair Enable";

    /// <summary>
    /// The text reads "Bluetooth BLE Enable", not the "LowEnergy" spelling in the constant's name.
    /// </summary>
    public const string BluetoothLowEnergyEnable = "Bluetooth BLE Enable";

    public const string DeleteAllPairedDevicesSettingName = "Delete All Paired Devices";

    public const string DeleteCertificatePropertyName = "CA Delete CA Type";

    public const string WifiClientCertificateValueSettingName = "WiFi Client Cert Value";

    public const string BluetoothRemoteDeviceImageSettingName = "Bluetooth Remote Device Image";

    public const string ChargeCasePeerSerialNumber = "Charge Case Peer Serial Number";
    public const string ChargeCasePeerTattooSerialNumber = "Charge Case Peer Tattoo Serial Number";

    public const string EarbudPeerSerialNumber = "Earbud Peer Serial Number";
    public const string EarbudPeerTattooSerialNumber = "Earbud Peer Tattoo Serial Number";

    #endregion

    #region UI40

    public const string TrackingEnabledSettingName = "Auto Tracking Tracking Enabled";

    public const string CameraTrackingModeSettingName = "Camera Tracking Mode";

    public const string CameraMovementSettingName = "Camera Movement";

    public const string TrackingSpeedSettingName = "Tracking Speed";

    public const string FrameSizeSettingName = "Frame Size";

    public const string MaximumZoomSettingName = "Maximum Zoom";

    public const string PanSettingsName = "Pan";

    public const string TiltSettingsName = "Tilt";

    public const string ZoomSettingsName = "Zoom";

    /// <summary>
    /// Every perimeter name shares the "Valnenex Perimeter - " prefix with a spaced hyphen. The
    /// other four follow in the region below.
    /// </summary>
    public const string ValnenexPerimeterEnableName = "Valnenex Perimeter - Enable";

    public const string QuerySKUSettingName = "Query SKU";

    public const string ParticipantCountSettingName = "Participant Count";

    public const string ParticipantCountIntervalSettingName = "Participant Count Interval";

    public const string CloudControlStateSettingName = "Cloud Control State";

    /// <summary>
    /// Each value pairs an ON/OFF part with a TRUE/FALSE part, joined by a comma and a space. The
    /// four constants cover every combination.
    /// </summary>
    public const string CloudControlStateOnTrueValue = "ON, TRUE";

    public const string CloudControlStateOnFalseValue = "ON, FALSE";

    public const string CloudControlStateOffTrueValue = "OFF, TRUE";

    public const string CloudControlStateOffFalseValue = "OFF, FALSE";

    #region RemoteKeyboardAndMouse

    public const string ValnenexPerimeterWidthName = "Valnenex Perimeter - Width";

    public const string ValnenexPerimeterDepthName = "Valnenex Perimeter - Depth";

    public const string ValnenexPerimeterFrontName = "Valnenex Perimeter - Front";

    public const string ValnenexPerimeterMetricName = "Valnenex Perimeter - Metric";

    public const string BacklightCompensationSettingName = "Backlight Compensation";

    public const string ImageMirrorFlipSettingName = "Image Mirror/Flip";

    #endregion

    public const string WarmColorSettingName = "Warm Color";

    public const string WideDynamicRangeSettingName = "Wide Dynamic Range";

    public const string HDRSettingName = "HDR";

    public const string ResolutionSettingName = "Resolution";

    public const string BrightnessSettingName = "Brightness";

    public const string ContrastSettingName = "Contrast";

    public const string HueSettingName = "Hue";

    public const string SaturationSettingName = "Saturation";

    public const string SharpnessSettingName = "Sharpness";

    public const string GammaSettingName = "Gamma";

    public const string WhiteBalanceSettingName = "White Balance";

    public const string ColorSettingName = "Color";

    public const string GainSettingName = "Gain";

    public const string FocusSettingName = "Focus";

    public const string ExposureSettingName = "Exposure";

    public const string IrisSettingName = "Iris";

    /// <summary>
    /// Named as a PID, but it holds text rather than a numeric product ID like those in
    /// DfuModePids.
    /// </summary>
    public const string BluetoothRemotePid = "Bluetooth Remote";

    #endregion

    #region Calendar wireless integration

    /// <summary>
    /// Same constant is defined in lens-calendar-wireless-integration
    /// </summary>
    public const string BatteryInfoSettingName = "Battery Info";

    public const string CallStatusSettingName = "Call Status Check InCall";

    #endregion

    // Mute reminder compound prefixes and suffixes for CW trigger+operation combos.
    public const string CwTimeBasedPrefix = "TimeBased_";
    /// <summary>
    /// Prefixes end in an underscore so that prefix plus suffix equals a combined value below. For
    /// example, "VoiceDetect_" + "Audible" gives "VoiceDetect_Audible".
    /// </summary>
    public const string CwVoiceDetectPrefix = "VoiceDetect_";
    /// <summary>
    /// "OnScreenAudible" starts with "OnScreen" and ends with "Audible". Any prefix or suffix test
    /// therefore has to try it before the two shorter suffixes.
    /// </summary>
    public const string CwSuffixOnScreenAudible = "OnScreenAudible";
    public const string CwSuffixOnScreen = "OnScreen";
    public const string CwSuffixAudible = "Audible";
    /// <summary>
    /// These spell out every prefix and suffix pair: 2 prefixes by 3 suffixes gives these 6 values.
    /// They must stay equal to the joined parts above.
    /// </summary>
    public const string CwTimeBasedOnScreenAudible = "TimeBased_OnScreenAudible";
    public const string CwTimeBasedOnScreen = "TimeBased_OnScreen";
    public const string CwTimeBasedAudible = "TimeBased_Audible";
    public const string CwVoiceDetectOnScreenAudible = "VoiceDetect_OnScreenAudible";
    public const string CwVoiceDetectOnScreen = "VoiceDetect_OnScreen";
    public const string CwVoiceDetectAudible = "VoiceDetect_Audible";

    // Individual mute reminder trigger values (headset-native).
    public const string MuteReminderTriggerOff = "off";
    /// <summary>
    /// Headset-native values are lower case with underscores. The trigger "off" is not equal to
    /// OffSettingValue "Off" under an ordinal comparison.
    /// </summary>
    public const string MuteReminderTriggerVoice = "voice_activated";
    public const string MuteReminderTriggerTime = "time_based";

    // Individual mute reminder operation values (headset-native).
    public const string MuteReminderOperationOnScreen = "on_screen";
    /// <summary>
    /// The combined operation has its own value, "on_screen_and_audible", rather than the other two
    /// joined.
    /// </summary>
    public const string MuteReminderOperationAudible = "audible";
    public const string MuteReminderOperationBoth = "on_screen_and_audible";

    /// <summary>
    /// "True" has only its first letter upper case, unlike the "TRUE" inside the Cloud Control
    /// State values. The two do not match ordinally.
    /// </summary>
    public const string TrueSettingValue = "True";

    public const string NoLimitingSettingValue = "No Limiting";

    public const string TrackingModeSettingValueOff = "Off";
    public const string TrackingModeSettingValueGroupFraming = "Group Framing";
    public const string TrackingModeSettingValueSpeakerFraming = "Speaker Framing";
    public const string TrackingModeSettingValuePeopleFraming = "People Framing";
    public const string TrackingModeSettingValueGallery = "Gallery";
    public const string TrackingModeSettingValuePresenter = "Presenter";
    public const string TrackingModeSettingValueConversation = "Conversation";

    public const string AncTransparencyStateAncModeActiveSettingValue = "Anc Mode Active";

    public const string AncTransparencyStateTransparencyModeActiveSettingValue = "Transparency Mode Active";

    public const string CustomButtonMicrosoftTeamsValue = "Microsoft Teams";

    public const string CustomButtonOtherProvidersValue = "Other Providers";

    public const string CustomButtonHoldResumeCallValue = "Hold/Resume Call";

    /// <summary>
    /// Ear Cushion setting values. SDK returns these when BT headphones report their touch sensor state.
    /// </summary>
    public const string EarCushionTypeOnEar = "On Ear";
    public const string EarCushionTypeOverEar = "Over Ear";
    public const string EarCushionTypeNone = "None";

    /// <summary>
    /// Anti-Startle Combined (BT50: setting name "Anti Startle 2", BT40: setting name "Anti Startle") values.
    /// Stored in enum options as {"Off", "Standard", "Enhanced"} with CurrentValue index.
    /// </summary>
    public const string AntiStartleCombinedOffValue = "Off";
    /// <summary>
    /// The summary above says the stored value is an index into {"Off", "Standard", "Enhanced"}.
    /// Reordering those options changes which text each index selects.
    /// </summary>
    public const string AntiStartleCombinedStandardValue = "Standard";
    public const string AntiStartleCombinedEnhancedValue = "Enhanced";

    public const string AntiFlicker = "Anti-flicker (50Hz / 60Hz) solution";

    /// <summary>
    /// BT50 "Keep Link Up" setting name. Controls headset power management.
    /// Enum options: {"Active Only During Call", "Always Active"}.
    /// </summary>
    public const string KeepLinkUpSettingName = "Keep Link Up";

    /// <summary>
    /// "Active Only During Call" — headset powers off between calls (low power).
    /// </summary>
    public const string KeepLinkUpActiveOnlyDuringCallValue = "Active Only During Call";

    /// <summary>
    /// "Always Active" — headset stays powered on between calls.
    /// </summary>
    public const string KeepLinkUpAlwaysActiveValue = "Always Active";

    /// <summary>
    /// BT50 "ANC Mode" setting always available as part of the combined ANC+EQ presentation model regardless of firmware version.
    /// </summary>
    public const string AncModeStandardValue = "Standard";

    /// <summary>
    /// CALLU-113 "Transparency Mode" if exists ,transparancy mode toggle should not be shown in UI
    /// </summary>
    public const string TransparencyModeEnvironmentValue = "Environment";

    public const int ChildSettingNotificationDelay = 5;

    /// <summary>
    /// A whole error message that begins with the wording .NET uses for an aggregate exception. As
    /// a string constant, any edit to its spacing or punctuation yields a different value.
    /// </summary>
    public const string CouldNotGetSettingErrorMessage =
        "One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed";

    public const string TWAReporting = "TWAReporting";
    public const string AcousticIncidentReporting = "AcousticIncidentReporting";
    public const string AALAcousticIncidentReportingMode = "AAL Acoustic Incident Reporting Mode";
    public const string AALTWAReportingMode = "AAL TWA Reporting Mode";
    public const string ColorCode = "Color Code";

    public const string RightEarbudPeerConnectionStatus = "Right Earbud Peer Connection Status";

    public const string LeftEarbudPeerConnectionStatus = "Left Earbud Peer Connection Status";

    #region Bluetooth Call Status (BT headset telephony event)

    /// <summary>
    /// Bluetooth call status setting name. Reports the BT headset's telephony state.
    /// Enum options: {"Idle", "Online", "Offline"}.
    /// State "Idle" means no BT call activity (no outbound Set Call Status should be fired).
    /// </summary>
    public const string BluetoothCallStatusSettingName = "Headset Call Status";

    public const string BluetoothCallStatusStateName = "State";

    /// <summary>
    /// "Idle" is the state that, per the summary above, must not fire an outbound Set Call Status.
    /// </summary>
    public const string BluetoothCallStatusIdleStateName = "Idle";

    #endregion

    public const string AutoModeSettingName = "__AutoModeSetting__";

    public const string AALAcousticIncidentReport = "AAL Acoustic Incident Report";

    public const string ProductImagesSettingName = "Product Images";

    /// <summary>
    /// A lower-case "enum" that names a setting type, not a setting, unlike the capitalised setting
    /// names around it.
    /// </summary>
    public const string EnumSettingType = "enum";

    /// <summary>
    /// Groups the WLAN, Wi-Fi, Bluetooth and InstaDock setting names. A new setting of those kinds
    /// becomes part of this group only once it is listed here.
    /// </summary>
    public static readonly string[] WirelessRelatedSettings =
    [
        WlanEnableSettingName,
        WlanStaMacSettingName,
        WlanApMacSettingName,
        WlanStaIpSettingName,
        WlanModeSettingName,
        DockSsidSettingName,
        RouterSsidSettingName,
        WifiSettingName,
        WifiAvailableSSIDInfoSettingName,
        WifiStatusSettingName,
        WifiClearSettingName,
        WifiRouterConnectSettingName,
        WifiClientCertificateValueSettingName,
        BluetoothEnable,
        BluetoothAutopairEnable,
        BluetoothLowEnergyEnable,
        InstaDockClearSettingName,
        InstaDockEnableSettingName,
        InstaDockDistanceSettingName
    ];
}
