namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

/// <summary>
/// These mirror Win32 values; the ulong backing lets them pass directly to the UInt64 parameters of
/// IInterop without narrowing.
/// </summary>
internal enum GenericAccessRights : ulong
{
    GENERIC_READ            = 0x80000000,
    GENERIC_WRITE           = 0x40000000,
    GENERIC_EXECUTE         = 0x20000000,
    GENERIC_ALL             = 0x10000000,
}

internal enum FileDirAccessRights : ulong
{
    FILE_SHARE_READ         = 0x00000001,
    FILE_SHARE_WRITE        = 0x00000002,
}

internal enum FileConstants : ulong
{
    CREATE_NEW              = 1,
    CREATE_ALWAYS           = 2,
    OPEN_EXISTING           = 3,
    OPEN_ALWAYS             = 4,
    TRUNCATE_EXISTING       = 5,
}

internal enum FileCreationFlags : ulong
{
    FILE_FLAG_OVERLAPPED    = 0x40000000,
}

internal enum IoMethodBuffer : uint
{
    METHOD_BUFFERED         = 0,
    METHOD_IN_DIRECT        = 1,
    METHOD_OUT_DIRECT       = 2,
    METHOD_NEITHER          = 3,
}

internal enum IoCtlFileAccess : uint
{
    FILE_ANY_ACCESS         = 0   
}

public enum WinDef: uint
{
    MAX_PATH = 260,
}

/// <summary>
/// The backing type is ulong, so an int or uint result must be cast before it is compared with
/// these codes.
/// </summary>
public enum Win32ErrorCodes : ulong
{
    ERROR_SUCCESS           = 0,
    ERROR_IO_PENDING        = 997,
    ERROR_ALREADY_EXISTS    = 183,
    ERROR_MORE_DATA         = 234,
}

public enum WnodeFlags : ulong
{
    WNODE_FLAG_TRACED_GUID     = 0x00020000,
}

public enum EventTraceFlags : ulong
{
    EVENT_TRACE_FILE_MODE_CIRCULAR              = 0x00000002,
    EVENT_TRACE_NO_PER_PROCESSOR_BUFFERING      = 0x10000000,
    EVENT_CONTROL_CODE_DISABLE_PROVIDER         = 0x00000000,
    EVENT_CONTROL_CODE_ENABLE_PROVIDER          = 0x00000001,
    /// <summary>
    /// STOP and ENABLE_PROVIDER share the value 1 but go to different calls, ControlTrace and
    /// EnableTrace, so they do not clash.
    /// </summary>
    EVENT_TRACE_CONTROL_STOP                    = 0x00000001,                  // Stops the session
}

public enum TraceLevel : ulong
{
    TRACE_LEVEL_NONE = 0,        // Tracing is not on
    TRACE_LEVEL_CRITICAL = 1,    // Abnormal exit or termination
    /// <summary>
    /// FATAL is an alias of CRITICAL, so ToString on the value 1 may return either name.
    /// </summary>
    TRACE_LEVEL_FATAL = 1,       // Deprecated name for Abnormal exit or termination
    TRACE_LEVEL_ERROR = 2,       // Severe errors that need logging
    TRACE_LEVEL_WARNING = 3,     // Warnings such as allocation failure
    TRACE_LEVEL_INFORMATION = 4, // Includes non-error cases such as Entry-Exit
    TRACE_LEVEL_VERBOSE = 5      // Detailed traces from intermediate steps
}

public enum InfStyle : uint
{
    INF_STYLE_NONE          = 0,
    INF_STYLE_OLDNT         = 0x00000001,    // Legacy INF
    INF_STYLE_WIN4          = 0x00000002     // Modern INF
}

public enum SearchControl : uint
{
    INFINFO_INF_SPEC_IS_HINF        = 0x00000001,       // inf spec is a HINF
    INFINFO_INF_NAME_IS_ABSOLUTE    = 0x00000002,       // inf spec is an absolute path
    /// <summary>
    /// These are selectors, not bit flags: 3 is not 1 combined with 2.
    /// </summary>
    INFINFO_DEFAULT_SEARCH          = 0x00000003,       // perform default search
    INFINFO_REVERSE_DEFAULT_SEARCH  = 0x00000004,       // perform default search backwards
    INFINFO_INF_PATH_LIST_SEARCH    = 0x00000005,       // search each dir in semicolon separated path list
}
