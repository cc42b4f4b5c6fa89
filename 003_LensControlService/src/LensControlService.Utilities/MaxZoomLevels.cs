/*
 * Maximum zoom factors; each value equals its factor, so FourX casts to 4.
 */
namespace LensControlService.Utilities;

public enum MaxZoomLevels
{
    TwoX = 2,
    ThreeX = 3,
    FourX = 4
}
