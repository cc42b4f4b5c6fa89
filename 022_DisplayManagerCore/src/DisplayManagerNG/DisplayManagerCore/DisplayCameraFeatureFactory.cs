using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
namespace DisplayManagerCore.DisplayCamera;

/// <summary>
/// WhiteBalanceAuto, WhiteBalanceManual and Unknown have labels or enum values but no entry here,
/// so DisplayCamera never registers them.
/// </summary>
public class DisplayCameraFeatureFactory
{
    /// <summary>
    /// Each call builds a fresh definition, so every camera owns its own feature instances.
    /// </summary>
    private static readonly Dictionary<CameraFeatureName, Func<IFeatureDevice, FeatureDefinition>> _featureMap = new()
    {
        { CameraFeatureName.CameraBrightness, device => new DisplayCameraBrightness(device) },
        { CameraFeatureName.CameraContrast, device => new DisplayCameraContrast(device) },
        { CameraFeatureName.CameraBackLightCompensation, device => new DisplayCameraBackLightCompensation(device) },
        { CameraFeatureName.CameraPan, device => new DisplayCameraPan(device) },
        { CameraFeatureName.CameraSaturation, device => new DisplayCameraSaturation(device) },
        { CameraFeatureName.CameraTilt, device => new DisplayCameraTilt(device) },
        { CameraFeatureName.CameraWhiteBalance, device => new DisplayCameraWhiteBalance(device) },
        { CameraFeatureName.CameraZoom, device => new DisplayCameraZoom(device) },
        { CameraFeatureName.CameraFaceAE, device => new DisplayCameraFaceAE(device) },
        { CameraFeatureName.CameraFOV, device => new DisplayCameraFOV(device) },
        { CameraFeatureName.CameraAIBGBlur, device => new DisplayCameraAIBGBlur(device) },
        { CameraFeatureName.CameraAIAutoFraming, device => new DisplayCameraAIAutoFraming(device) },
        { CameraFeatureName.CameraAIHDR, device => new DisplayCameraAIHDR(device) },
        { CameraFeatureName.CameraAIFaceAE, device => new DisplayCameraAIFaceAE(device) },
        { CameraFeatureName.CameraReset, device => new CameraReset(device) }
    };

    /// <summary>
    /// Creates a feature definition instance for the specified camera feature name.
    /// </summary>
    /// <param name="device">The device instance implementing IFeatureDevice</param>
    /// <param name="feature">The name of the feature to create</param>
    /// <returns>
    /// A FeatureDefinition instance if the feature is found and supported by the device;
    /// otherwise, null.
    /// </returns>
    public static FeatureDefinition CreateFeatureDefinition(IFeatureDevice device, CameraFeatureName feature)
    {
        // Unmapped features return null instead of throwing; the constructor a factory calls may
        // still throw.
        if (_featureMap.TryGetValue(feature, out var factory))
        {
            return factory(device);
        }

        return null;
    }
}
