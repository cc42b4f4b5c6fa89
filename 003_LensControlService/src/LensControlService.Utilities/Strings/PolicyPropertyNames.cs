/*
 * Holds display strings for device policy properties. They cover camera image controls, camera
 * behaviour and general device info, followed by three policy status words. Being const strings,
 * they are compiled into the code of every caller.
 */
namespace LensControlService.Utilities;

/// <summary>
/// Centralized constants for device management property names used throughout the device management system.
/// </summary>
public static class PolicyPropertyNames
{
    /// <summary>
    /// The anti-flicker label names both frequencies that AntiFlickerEnum offers, 50Hz and 60Hz.
    /// </summary>
    public const string AntiFlickerDescription = "Anti-flicker (50Hz / 60Hz) solution";
    public const string BackLightCompensationDescription = "Backlight Compensation";
    public const string BrightnessDescription = "Brightness";
    public const string ContrastDescription = "Contrast";
    public const string HueDescription = "Hue";
    public const string SaturationDescription = "Saturation";
    public const string SharpnessDescription = "Sharpness";
    public const string GammaDescription = "Gamma";
    public const string GainDescription = "Gain";
    public const string PanDescription = "Pan";
    public const string TiltDescription = "Tilt";
    public const string ZoomDescription = "Zoom";
    public const string ExposureDescription = "Exposure";
    public const string WhiteBalanceDescription = "White Balance";
    public const string WhiteBalanceAutoEnabledDescription = "White Balance Auto Enabled";
    public const string ExposureAutoEnabledDescription = "Exposure Auto Enabled";

    //Camera
    public const string AcousticFenceDescription = "Acoustic Fence";
    public const string ParticipantCountDescription = "Enable Participant Counting";
    public const string CameraMovementDescription = "Camera Movement";
    public const string TrackingSpeedDescription = "Tracking Speed";
    public const string TrackingModeDescription = "Camera Tracking Mode";
    public const string MaxZoomDescription = "Maximum Zoom";
    public const string FrameSizeDescription = "Frame Size";
    public const string RestoreDefaultsDescription = "Restore Defaults";

    //General Device
    public const string DeviceInfoSoftwareVersion = "Device Info Version SW";
    public const string DeviceInfoSerialNumber = "Device Info SN";
    /// <summary>
    /// Unlike its neighbours this constant has no Description suffix; its value is the label
    /// Product Id.
    /// </summary>
    public const string Pid = "Product Id";

    //Policy status
    public const string Pending = "Pending";
    /// <summary>
    /// These three are status values for a policy, not property labels, and are written as
    /// capitalized words.
    /// </summary>
    public const string Approved = "Approved";
    public const string Rejected = "Rejected";
}
