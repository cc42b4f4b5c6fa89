namespace LensControlService.Utilities;

public enum DeviceDfuProtocol
{
    Unknown,
    DfuGeneric,
    UsbDfuNormal,
    UsbDfuActive,
    DfuExclusiveMode
}
