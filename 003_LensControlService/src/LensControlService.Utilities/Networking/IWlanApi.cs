/*
 * Wraps WLAN calls to open a client handle, find an interface, scan and close the handle. Each
 * call returns an int result.
 */
namespace LensControlService.Utilities.Networking;

public interface IWlanApi
{
    int OpenHandle(out IntPtr phClientHandle);

    int EnumInterfaces(IntPtr hClientHandle, out Guid interfaceGuid);

    int Scan(IntPtr hClientHandle, Guid interfaceGuid);

    int CloseHandle(IntPtr hClientHandle);
}
