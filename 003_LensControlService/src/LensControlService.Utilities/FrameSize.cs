/*
 * Camera frame sizes, with the same names as the FrameSizeOptions strings.
 */
namespace LensControlService.Utilities;

public enum FrameSize
{
    Tight,
    Medium,
    Wide
}
