/*
 * Device firmware-update states; members take implicit values, so their order sets their numbers.
 */
namespace LensControlService.Utilities;

public enum DeviceDFUState
{
    Available,
    Started,
    Completed,
    Unknown,
    NotInstalled,
    DeviceDfuUpdateAvailable,
    DeviceDfuStatusUpdate,
    DeviceDfuStatus,
    dfuNone
}
