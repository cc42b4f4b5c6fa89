namespace LensControlService.Utilities;

/// <summary>
/// Represents available camera zoom level options.
/// </summary>
public static class ZoomLevelOptions
{
    public const string TwoX = "2x";
    public const string ThreeX = "3x";
    public const string FourX = "4x";
    public const string FiveX = "5x";
}
