/*
 * Device connection kinds with explicit values from 0 to 9; Unknown is 0.
 */
namespace LensControlService.Utilities;

public enum DeviceConnection
{
    Unknown = 0,
    USB = 1,
    Bluetooth = 2,
    ValnenexAPI = 3,
    LocalPipe = 4,
    Legacy32 = 5,
    Other = 6,
    Ethernet = 7,
    USBMassStorage = 8,
    Network = 9
}
