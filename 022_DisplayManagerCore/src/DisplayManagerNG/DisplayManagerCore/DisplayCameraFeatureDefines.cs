/*
 * Maps camera feature enums to their user-facing labels and answers whether a given label belongs
 * to a camera feature. It also holds the VID/PID strings recognised as AI display cameras.
 */
using System.Collections.Generic;
using DisplayManagerCore.Defines;

namespace DisplayManagerCore.DisplayCamera;

public class CameraFeatureNameDefines
{
    /// <summary>
    /// Every label here is distinct, so IsCameraFeature can identify a camera feature from its
    /// label alone.
    /// </summary>
    private static readonly Dictionary<CameraFeatureName, string> CameraFeatureNameLabel = new() 
        {
            { CameraFeatureName.CameraBrightness, "Display Camera Brightness" },
            { CameraFeatureName.CameraContrast, "Display Camera Contrast" },
            { CameraFeatureName.CameraBackLightCompensation, "Display Camera Backlight Compensation" },
            { CameraFeatureName.CameraPan, "Display Camera Pan" },
            { CameraFeatureName.CameraSaturation, "Display Camera Saturation" },
            { CameraFeatureName.CameraTilt, "Display Camera Tilt" },
            { CameraFeatureName.CameraWhiteBalance, "Display Camera White Balance" },
            { CameraFeatureName.CameraWhiteBalanceAuto, "Display Camera White Balance Auto" },
            { CameraFeatureName.CameraWhiteBalanceManual, "Display Camera White Balance Manual" },
            { CameraFeatureName.CameraZoom, "Display Camera Zoom" },
            { CameraFeatureName.CameraFaceAE, "Display Camera Face AE" },
            { CameraFeatureName.CameraFOV, "Display Camera FOV" },
            { CameraFeatureName.CameraAIBGBlur, "Display Camera Background Blur" },
            { CameraFeatureName.CameraAIAutoFraming, "Display Camera Auto Framing" },
            { CameraFeatureName.CameraAIHDR, "Display Camera HDR" },
            { CameraFeatureName.CameraAIFaceAE, "Display Camera AI Face AE" },
            { CameraFeatureName.CameraReset, "Display Camera Reset" },
        };

    /// <summary>
    /// Gets the label for a camera feature
    /// </summary>
    public static string GetCameraFeatureLabel(CameraFeatureName feature)
    {
        if (CameraFeatureNameLabel.TryGetValue(feature, out var label))
        {
            return label;
        }
        // Features with no entry, Unknown among them, get an empty label rather than null.
        return string.Empty;
    }

    /// <summary>
    /// Returns whether the given feature name is a camera feature
    /// </summary>
    public static bool IsCameraFeature(string featureName)
    {
        // Searches the label values one by one with an exact, case-sensitive comparison; null or
        // any unlisted name gives false.
        return CameraFeatureNameLabel.ContainsValue(featureName);
    }

    /// <summary>
    /// Recognized AI Display Camera VidPids
    /// </summary>
    public static readonly List<string> AICameraVidPids = new() {
        "vid_03f0&pid_06b5",
    };
}
