/*
 * Declares IInterop, with one method named after each native call the Bluetooth detection code
 * uses: file and device I/O control, I/O completion ports, Configuration Manager notifications and
 * interface lists, Bluetooth radio and device lookup, ETW trace sessions, and SetupAPI INF
 * queries. Parameters follow the native signatures, using Interop-defined structs, enums and
 * handles where needed. Classes such as LowerFiltersSettingWatchdog receive it through their
 * constructor, so the native layer can be swapped out.
 */
using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public interface IInterop
{
    IntPtr CallCreateFile(string fileName, UInt64 dwDesiredAccess, UInt64 dwShareMode,
        IntPtr lpSecurityAttributes, UInt64 dwCreationDisposition, UInt64 dwFlagsAndAttributes, IntPtr hTemplateFile);

    bool CallCloseHandle(IntPtr hObject);

    bool CallDeviceIoControl(IntPtr hDevice, UInt64 dwIoControlCode,
        IntPtr lpInBuffer, UInt64 nInBufferSize, byte[] lpOutBuffer, UInt64 nOutBufferSize,
        ref int lpBytesReturned, IntPtr lpOverlapped);

    IntPtr CallCreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort,
        UInt32 completionKey, UInt32 numberOfConcurrentThreads);

    bool CallGetQueuedCompletionStatus(IntPtr completionPort, out UInt32 ptrBytesTransferred,
        out UInt32 ptrCompletionKey, IntPtr lpOverlapped, UInt32 dwMilliseconds);

    bool CallPostQueuedCompletionStatus(
        IntPtr completionPort, UInt32 dwNumberOfBytesTransferred, UInt32 dwCompletionKey, IntPtr lpOverlapped);

    int CallGetLastPInvokeError();

    Interop.Configret CallCmRegisterNotification(
        IntPtr pFilter, IntPtr pContext, Interop.CmNotifyCallback pCallback, out IntPtr pNotifyContext);

    Interop.Configret CallCmUnregisterNotification(IntPtr pContext);

    Interop.Configret CallCmGetDeviceInterfaceListSize(out UInt32 pulLen, Guid interfaceClassGuid, string pDeviceID,
        Interop.CmGetDeviceInterfaceList ulFlags);

    Interop.Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid, string pDeviceID, byte[] buffer,
        UInt32 bufferLen, Interop.CmGetDeviceInterfaceList ulFlags);

    IntPtr CallBluetoothFindFirstRadio(ref Interop.BluetoothFindRadioParams pBtFRp, out IntPtr phRadio);

    bool CallBluetoothFindRadioClose(IntPtr hFind);

    UInt32 CallBluetoothGetDeviceInfo(IntPtr hRadio, ref Interop.BluetoothDeviceInfo pBtDi);

    UInt32 CallStartTrace(out UInt64 traceHandle, string instanceName, ref Interop.EventTraceProperties properties);

    UInt64 CallControlTrace(UInt64 traceId, string instanceName, ref Interop.EventTraceProperties properties,
        UInt64 controlCode);

    UInt64 CallEnableTrace(UInt64 traceHandle, in Guid providerId, UInt32 controlCode, byte level);
    
    /// <summary>
    /// LowerFiltersSettingWatchdog first calls this with a null buffer and length 0, then reads
    /// requiredSize as a count of UTF-16 characters.
    /// </summary>
    int CallSetupGetInfFileList(string? dirPath, uint infStyle, byte[]? buffer, uint bufferLen, out uint requiredSize);

    /// <summary>
    /// Takes an empty handle with size 0 to report the required size in bytes, which the caller
    /// then allocates.
    /// </summary>
    int CallSetupGetInfInformation(
        string infSpec, uint searchControl, SafeHandle? returnBuffer, uint returnBufferSize, out uint requiredSize);

    /// <summary>
    /// originalFileInfo must already hold the struct with its size field set before this call.
    /// </summary>
    int CallSetupQueryInfOriginalFileInformation(SafeHandle infInformation,
        uint infIndex, IntPtr alternatePlatformInfo, SafeHandle originalFileInfo);
}
