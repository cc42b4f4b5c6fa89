/*
 * Lists the eight origins a target firmware version can come from.
 */
namespace LensControlService.DfuValidation;

public enum TargetFirmwareSource
{
    Cloud,
    CloudNewestAvailable,
    Cloudless,
    DeviceCurrent,
    FallbackCloudDisabled,
    FallbackGetCloudError,
    Policy,
    Wus
}
