namespace LensControlService.Utilities.Device;

/// <summary>
///     Represents the valid device string for device color.
/// </summary>
public enum Color
{
    Black,
    Grey,
    Red,
    Carbon,
    White,
    Green,
    /// <summary>
    /// Empty is last, so default(Color) is Black, not Empty.
    /// </summary>
    Empty
}
