/*
 * Names the camera controls, from image and position settings to AI features and reset; values are
 * implicit, with CameraBrightness as 0.
 */
namespace DisplayManagerCore.DisplayCamera
{
    public enum CameraFeatureName
    {
        CameraBrightness,
        CameraContrast,
        CameraBackLightCompensation,
        CameraPan,
        CameraSaturation,
        CameraTilt,
        CameraWhiteBalance,
        CameraWhiteBalanceManual,
        CameraWhiteBalanceAuto,
        CameraZoom,
        CameraFaceAE,
        CameraFOV,
        CameraAIBGBlur,
        CameraAIAutoFraming,
        CameraAIHDR,
        CameraAIFaceAE,
        CameraReset,

        /// <summary>
        /// Last member, so adding a member before it shifts its number.
        /// </summary>
        Unknown
    }
}
