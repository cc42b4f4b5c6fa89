namespace LensControlService.DfuValidation;

public enum TargetFirmwareSource
{
    CloudNewestAvailable,
    Cloudless,
    DeviceCurrent,
    Policy,
    Wus
}
