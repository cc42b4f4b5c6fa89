/*
 * Lowercase string forms of the frame sizes tight, medium and wide.
 */
namespace LensControlService.Utilities;

public static class FrameSizeOptions
{
    public const string Tight = "tight";
    public const string Medium = "medium";
    public const string Wide = "wide";
}
