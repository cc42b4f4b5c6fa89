namespace LensControlService.Utilities;

/// <summary>
/// Represents the Valnenex device's supported tracking speeds for cameras.
/// </summary>
public enum CameraTrackingSpeed
{
    /// <summary>
    /// Slow is zero; the string forms are in TrackingSpeedOptions.
    /// </summary>
    Slow,
    Normal,
    Fast
}
