/*
 * Camera movement styles, Cut and AutoPan; Cut is zero and so the default.
 */
namespace LensControlService.Utilities;

public enum CameraMovement
{
    Cut,
    AutoPan
}
