namespace LensControlService.DfuValidation;

/// <summary>
/// Target firmware information delivered via WUS push command (USB DFU only).
/// </summary>
internal sealed record WusFirmwareTargetInfo(
    // ReSharper disable InconsistentNaming
    string Version,
    string FirmwareFilePath);
