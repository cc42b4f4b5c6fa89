/*
 * Firmware-update transport kinds, with Unknown first so it is the default value.
 */
namespace LensControlService.Utilities;

public enum DeviceDfuProtocol
{
    Unknown,
    DfuGeneric,
    UsbDfuNormal,
    UsbDfuActive,
    DfuExclusiveMode,
    Dfuv1_1,
    Bladerunner,
    RecoveryViaBladerunner,
    PolyBusDfu,
    Bluetooth
}
