namespace LensControlService.Utilities;

/// <summary>
/// Represents available camera tracking speed options.
/// </summary>
public static class TrackingSpeedOptions
{
    /// <summary>
    /// Lower-case string forms of the CameraTrackingSpeed members.
    /// </summary>
    public const string Slow = "slow";
    public const string Normal = "normal";
    public const string Fast = "fast";
}
