/*
 * Wraps Win32 imports in instance methods of IInterop, so callers use an injectable object while
 * the extern declarations stay private. Most wrappers pass arguments straight through, taking
 * ulong in the interface and narrowing to the native uint, and the setupapi wrappers turn BOOL
 * results into 1 or 0. The nested structures and enums copy native layouts and values field by
 * field, so their order and sizes must not change. Imports declared with SetLastError save the
 * thread's error code for CallGetLastPInvokeError; the cfgmgr32 imports report only through their
 * Configret result.
 */
using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

/// <summary>
/// The Win32 calls of the HpPair support: files and I/O completion ports (kernel32), device interface notifications
/// (cfgmgr32), Bluetooth radios (bthprops), event tracing (advapi32) and driver INF files (setupapi), with their
/// structures. Windows only.
/// </summary>
public sealed class Interop : IInterop
{
    /// <summary>
    /// Exposed as uint for code that compares raw uint results from the tracing calls.
    /// </summary>
    public const uint ERROR_SUCCESS = (uint)Win32ErrorCodes.ERROR_SUCCESS;
    public const uint ERROR_ALREADY_EXISTS = (uint)Win32ErrorCodes.ERROR_ALREADY_EXISTS;

    private const string Kernel32 = "kernel32.dll";
    private const string CfgMgr32 = "cfgmgr32.dll";
    private const string BthProps = "bthprops.cpl";
    private const string AdvApi32 = "advapi32.dll";
    private const string SetupApi = "setupapi.dll";

    /// <summary>
    /// Only three CONFIGRET codes are named; any other value still converts to Configret and logs
    /// as its number.
    /// </summary>
    public enum Configret : uint
    {
        CR_SUCCESS = 0,
        CR_FAILURE = 0x13,
        CR_BUFFER_SMALL = 0x1A,
    }

    public enum CmGetDeviceInterfaceList : uint
    {
        CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0,
        CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES = 1,
    }

    public enum CmNotifyAction : uint
    {
        CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0,
        CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL = 1,
    }

    public enum EventTraceLevel : byte
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5,
    }

    public enum EventTraceConstants : uint
    {
        kTraceLogFileMask = (uint)EventTraceFlags.EVENT_TRACE_FILE_MODE_CIRCULAR,
        kTraceLogPcMask = (uint)EventTraceFlags.EVENT_TRACE_NO_PER_PROCESSOR_BUFFERING,
    }

    /// <summary>The time stamps of the trace (WNODE_HEADER.ClientContext).</summary>
    public enum EventTraceClockType : uint
    {
        QPC = 1,
        RTC = 2,
        CPU = 3,
    }

    /// <summary>
    /// ControlTrace codes: Stop takes its value from EventTraceFlags, Query and Flush are given
    /// here.
    /// </summary>
    public enum EventTraceControl : uint
    {
        Query = 0,
        Stop = (uint)EventTraceFlags.EVENT_TRACE_CONTROL_STOP,
        Flush = 3,
    }

    /// <summary>
    /// Winapi is the platform default calling convention, which the cfgmgr32 callback uses; the
    /// delegate instance must stay referenced for as long as its registration exists.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate uint CmNotifyCallback(IntPtr hNotify, IntPtr context, CmNotifyAction action, IntPtr eventData, uint eventDataSize);

    /// <summary>
    /// The fields take 4 + 4 + 8 + 8 + 16 + 4 + 4 = 48 bytes with no padding, in the order of the
    /// native WNODE_HEADER, so reordering them breaks every tracing call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WnodeHeader
    {
        public uint bufferSize;
        public uint providerId;
        public ulong historicalContext;
        public long timeStamp;
        public Guid guid;
        public uint clientContext;
        public uint flags;
    }

    /// <summary>EVENT_TRACE_PROPERTIES followed by the session's and the log file's names.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct EventTraceProperties
    {
        /// <summary>
        /// With CharSet.Unicode each name is an inline 1024-character buffer of 2048 bytes, holding
        /// at most 1023 characters plus the terminating null.
        /// </summary>
        private const int MaxNameLength = 1024;

        public WnodeHeader wnode;
        public uint bufferSize;
        public uint minimumBuffers;
        public uint maximumBuffers;
        public uint maximumFileSize;
        public uint logFileMode;
        public uint flushTimer;
        public uint enableFlags;
        public int ageLimit;
        public uint numberOfBuffers;
        public uint freeBuffers;
        public uint eventsLost;
        public uint buffersWritten;
        public uint logBuffersLost;
        public uint realTimeBuffersLost;
        /// <summary>
        /// IntPtr makes this field 8 bytes in a 64-bit process and 4 in a 32-bit one, so the name
        /// offsets differ between the two.
        /// </summary>
        public IntPtr loggerThreadId;
        public uint logFileNameOffset;
        public uint loggerNameOffset;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxNameLength)]
        public string loggerName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxNameLength)]
        public string logFileName;

        /// <summary>
        /// The names travel inside the same block, so wnode.bufferSize is the whole marshaled size
        /// and the two offsets point into it. In a 64-bit process the fixed part ends at 120 (48
        /// header, 56 for fourteen 32-bit fields, 8 for loggerThreadId, 8 for the two offsets), so
        /// loggerName sits at 120, logFileName at 120 + 2048 = 2168, and bufferSize is 4216. All
        /// other fields stay zero here.
        /// </summary>
        public static EventTraceProperties Create(string logFile, string sessionName) => new()
        {
            wnode = new WnodeHeader
            {
                bufferSize = (uint)Marshal.SizeOf<EventTraceProperties>(),
                flags = (uint)WnodeFlags.WNODE_FLAG_TRACED_GUID,
            },
            loggerNameOffset = (uint)Marshal.OffsetOf<EventTraceProperties>(nameof(loggerName)),
            logFileNameOffset = (uint)Marshal.OffsetOf<EventTraceProperties>(nameof(logFileName)),
            loggerName = sessionName,
            logFileName = logFile,
        };
    }

    /// <summary>
    /// The Win32 Bluetooth calls read dwSize as the size of the structure they are given, so it
    /// must hold Marshal.SizeOf of this type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BluetoothFindRadioParams
    {
        public uint dwSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BluetoothDeviceInfo
    {
        /// <summary>
        /// Must hold Marshal.SizeOf of this type before BluetoothGetDeviceInfo reads the structure.
        /// </summary>
        public uint dwSize;
        public ulong address;
        public uint classOfDevice;
        /// <summary>
        /// These three are 4-byte BOOLs in native code, hence int rather than bool.
        /// </summary>
        public int connected;
        public int remembered;
        public int authenticated;
        public SystemTime lastSeen;
        public SystemTime lastUsed;

        /// <summary>
        /// 248 Unicode characters make the inline name 496 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
        public string name;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        /// <summary>
        /// Eight 16-bit fields, 16 bytes, in the order of the native SYSTEMTIME.
        /// </summary>
        public ushort year, month, dayOfWeek, day, hour, minute, second, milliseconds;
    }

    /// <summary>SP_ORIGINAL_FILE_INFO_W: the name an installed (oemNN.inf) driver file had before installation.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct SpOriginalFileInfo
    {
        /// <summary>
        /// The fixed buffers live inside the struct, so sizeof counts them, unlike string or array
        /// fields.
        /// </summary>
        public uint cbSize;
        public fixed char originalInfName[(int)WinDef.MAX_PATH];
        public fixed char originalCatalogName[(int)WinDef.MAX_PATH];

        /// <summary>
        /// A parameterless struct constructor runs only for new SpOriginalFileInfo();
        /// default(SpOriginalFileInfo) or zeroed memory leaves cbSize at 0. With MAX_PATH at its
        /// Windows value of 260, sizeof gives 4 + 2 × 260 × 2 = 1044.
        /// </summary>
        public SpOriginalFileInfo()
        {
            cbSize = (uint)sizeof(SpOriginalFileInfo);
        }
    }

    /// <summary>Memory from <see cref="Marshal.AllocHGlobal(int)"/>, freed with the handle.</summary>
    public sealed class UnmanagedMemoryHandle : SafeHandle
    {
        /// <summary>
        /// Wraps a zero pointer, which IsInvalid reports as invalid, so disposing or finalizing it
        /// never calls FreeHGlobal and one instance can serve every caller.
        /// </summary>
        public static readonly UnmanagedMemoryHandle Null = new(IntPtr.Zero);

        /// <summary>
        /// Zero is the invalid value and SetHandle stores the given memory; ownsHandle true makes
        /// disposal or finalization free it once.
        /// </summary>
        public UnmanagedMemoryHandle(IntPtr memory) : base(IntPtr.Zero, ownsHandle: true)
        {
            SetHandle(memory);
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }

    /// <summary>
    /// In the default unchecked context the casts keep only the low 32 bits of each ulong argument.
    /// </summary>
    public IntPtr CallCreateFile(string fileName, ulong dwDesiredAccess, ulong dwShareMode, IntPtr lpSecurityAttributes,
        ulong dwCreationDisposition, ulong dwFlagsAndAttributes, IntPtr hTemplateFile) =>
        CreateFileW(fileName, (uint)dwDesiredAccess, (uint)dwShareMode, lpSecurityAttributes, (uint)dwCreationDisposition,
            (uint)dwFlagsAndAttributes, hTemplateFile);

    public bool CallCloseHandle(IntPtr hObject) => CloseHandle(hObject);

    public bool CallDeviceIoControl(IntPtr hDevice, ulong dwIoControlCode, IntPtr lpInBuffer, ulong nInBufferSize,
        byte[] lpOutBuffer, ulong nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped) =>
        DeviceIoControl(hDevice, (uint)dwIoControlCode, lpInBuffer, (uint)nInBufferSize, lpOutBuffer, (uint)nOutBufferSize,
            ref lpBytesReturned, lpOverlapped);

    public IntPtr CallCreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, uint completionKey,
        uint numberOfConcurrentThreads) =>
        CreateIoCompletionPort(fileHandle, existingCompletionPort, completionKey, numberOfConcurrentThreads);

    public bool CallGetQueuedCompletionStatus(IntPtr completionPort, out uint ptrBytesTransferred, out uint ptrCompletionKey,
        IntPtr lpOverlapped, uint dwMilliseconds)
    {
        // The native key is pointer-sized; narrowing it to uint keeps the keys used with it here,
        // 1 and 2.
        bool result = GetQueuedCompletionStatus(completionPort, out ptrBytesTransferred, out UIntPtr key, lpOverlapped, dwMilliseconds);
        ptrCompletionKey = (uint)key;
        return result;
    }

    public bool CallPostQueuedCompletionStatus(IntPtr completionPort, uint dwNumberOfBytesTransferred, uint dwCompletionKey,
        IntPtr lpOverlapped) =>
        PostQueuedCompletionStatus(completionPort, dwNumberOfBytesTransferred, dwCompletionKey, lpOverlapped);

    /// <summary>
    /// Returns the code saved by the latest import on this thread declared with SetLastError, so it
    /// must be read before another such call replaces it.
    /// </summary>
    public int CallGetLastPInvokeError() => Marshal.GetLastPInvokeError();

    public Configret CallCmRegisterNotification(IntPtr pFilter, IntPtr pContext, CmNotifyCallback pCallback, out IntPtr pNotifyContext) =>
        CM_Register_Notification(pFilter, pContext, pCallback, out pNotifyContext);

    public Configret CallCmUnregisterNotification(IntPtr pContext) => CM_Unregister_Notification(pContext);

    /// <summary>
    /// in passes the GUID by reference without copying anything back.
    /// </summary>
    public Configret CallCmGetDeviceInterfaceListSize(out uint pulLen, Guid interfaceClassGuid, string pDeviceID,
        CmGetDeviceInterfaceList ulFlags) =>
        CM_Get_Device_Interface_List_SizeW(out pulLen, in interfaceClassGuid, pDeviceID, ulFlags);

    public Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid, string pDeviceID, byte[] buffer, uint bufferLen,
        CmGetDeviceInterfaceList ulFlags) =>
        CM_Get_Device_Interface_ListW(in interfaceClassGuid, pDeviceID, buffer, bufferLen, ulFlags);

    public IntPtr CallBluetoothFindFirstRadio(ref BluetoothFindRadioParams pBtFRp, out IntPtr phRadio) =>
        BluetoothFindFirstRadio(ref pBtFRp, out phRadio);

    public bool CallBluetoothFindRadioClose(IntPtr hFind) => BluetoothFindRadioClose(hFind);

    public uint CallBluetoothGetDeviceInfo(IntPtr hRadio, ref BluetoothDeviceInfo pBtDi) => BluetoothGetDeviceInfo(hRadio, ref pBtDi);

    /// <summary>
    /// properties goes by ref, so whatever StartTrace writes back into the structure reaches the
    /// caller.
    /// </summary>
    public uint CallStartTrace(out ulong traceHandle, string instanceName, ref EventTraceProperties properties) =>
        StartTraceW(out traceHandle, instanceName, ref properties);

    public ulong CallControlTrace(ulong traceId, string instanceName, ref EventTraceProperties properties, ulong controlCode) =>
        ControlTraceW(traceId, instanceName, ref properties, (uint)controlCode);

    /// <summary>
    /// Keyword masks, timeout and enable parameters are all passed as zero.
    /// </summary>
    public ulong CallEnableTrace(ulong traceHandle, in Guid providerId, uint controlCode, byte level) =>
        EnableTraceEx2(traceHandle, in providerId, controlCode, level, 0, 0, 0, IntPtr.Zero);

    /// <summary>
    /// Returns 1 on success and 0 on failure; with a null buffer and zero length the call only
    /// reports requiredSize.
    /// </summary>
    public int CallSetupGetInfFileList(string? dirPath, uint infStyle, byte[]? buffer, uint bufferLen, out uint requiredSize) =>
        SetupGetInfFileListW(dirPath, infStyle, buffer, bufferLen, out requiredSize) ? 1 : 0;

    /// <summary>
    /// A null returnBuffer becomes UnmanagedMemoryHandle.Null, which marshals as a zero pointer,
    /// because a SafeHandle parameter does not accept null.
    /// </summary>
    public int CallSetupGetInfInformation(string infSpec, uint searchControl, SafeHandle? returnBuffer, uint returnBufferSize,
        out uint requiredSize) =>
        SetupGetInfInformationW(infSpec, searchControl, returnBuffer ?? UnmanagedMemoryHandle.Null, returnBufferSize, out requiredSize) ? 1 : 0;

    public int CallSetupQueryInfOriginalFileInformation(SafeHandle infInformation, uint infIndex, IntPtr alternatePlatformInfo,
        SafeHandle originalFileInfo) =>
        SetupQueryInfOriginalFileInformationW(infInformation, infIndex, alternatePlatformInfo, originalFileInfo) ? 1 : 0;

    /// <summary>
    /// CharSet.Unicode marshals strings as UTF-16 for the W entry points.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFileW(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport(Kernel32, SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The marshaler pins outBuffer only for the duration of the call; for a request that stays
    /// pending, the buffer must stay pinned by other means, as Overlapped.Pack does in the
    /// listener.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr device, uint ioControlCode, IntPtr inBuffer, uint inBufferSize,
        byte[] outBuffer, uint outBufferSize, ref int bytesReturned, IntPtr overlapped);

    [DllImport(Kernel32, SetLastError = true)]
    private static extern IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, UIntPtr completionKey,
        uint numberOfConcurrentThreads);

    [DllImport(Kernel32, SetLastError = true)]
    private static extern bool GetQueuedCompletionStatus(IntPtr completionPort, out uint bytesTransferred, out UIntPtr completionKey,
        IntPtr overlapped, uint milliseconds);

    [DllImport(Kernel32, SetLastError = true)]
    private static extern bool PostQueuedCompletionStatus(IntPtr completionPort, uint bytesTransferred, UIntPtr completionKey,
        IntPtr overlapped);

    /// <summary>
    /// No SetLastError here: cfgmgr32 reports its outcome through the returned CONFIGRET.
    /// </summary>
    [DllImport(CfgMgr32)]
    private static extern Configret CM_Register_Notification(IntPtr filter, IntPtr context, CmNotifyCallback callback,
        out IntPtr notifyContext);

    [DllImport(CfgMgr32)]
    private static extern Configret CM_Unregister_Notification(IntPtr notifyContext);

    [DllImport(CfgMgr32, CharSet = CharSet.Unicode)]
    private static extern Configret CM_Get_Device_Interface_List_SizeW(out uint length, in Guid interfaceClassGuid, string deviceId,
        CmGetDeviceInterfaceList flags);

    [DllImport(CfgMgr32, CharSet = CharSet.Unicode)]
    private static extern Configret CM_Get_Device_Interface_ListW(in Guid interfaceClassGuid, string deviceId, byte[] buffer,
        uint bufferLength, CmGetDeviceInterfaceList flags);

    /// <summary>
    /// bthprops.cpl is the module that exports the Win32 Bluetooth functions; a find handle from
    /// BluetoothFindFirstRadio is released with BluetoothFindRadioClose.
    /// </summary>
    [DllImport(BthProps, SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstRadio(ref BluetoothFindRadioParams parameters, out IntPtr radio);

    [DllImport(BthProps, SetLastError = true)]
    private static extern bool BluetoothFindRadioClose(IntPtr find);

    [DllImport(BthProps, SetLastError = true)]
    private static extern uint BluetoothGetDeviceInfo(IntPtr radio, ref BluetoothDeviceInfo deviceInfo);

    /// <summary>
    /// The tracing calls return a Win32 error code, 0 on success.
    /// </summary>
    [DllImport(AdvApi32, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint StartTraceW(out ulong traceHandle, string instanceName, ref EventTraceProperties properties);

    [DllImport(AdvApi32, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong traceHandle, string instanceName, ref EventTraceProperties properties, uint controlCode);

    [DllImport(AdvApi32, SetLastError = true)]
    private static extern uint EnableTraceEx2(ulong traceHandle, in Guid providerId, uint controlCode, byte level,
        ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, IntPtr enableParameters);

    /// <summary>
    /// A bool return marshals as a 4-byte BOOL by default.
    /// </summary>
    [DllImport(SetupApi, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupGetInfFileListW(string? directoryPath, uint infStyle, byte[]? returnBuffer, uint returnBufferSize,
        out uint requiredSize);

    [DllImport(SetupApi, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupGetInfInformationW(string infSpec, uint searchControl, SafeHandle returnBuffer, uint returnBufferSize,
        out uint requiredSize);

    [DllImport(SetupApi, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupQueryInfOriginalFileInformationW(SafeHandle infInformation, uint infIndex, IntPtr alternatePlatformInfo,
        SafeHandle originalFileInfo);
}
