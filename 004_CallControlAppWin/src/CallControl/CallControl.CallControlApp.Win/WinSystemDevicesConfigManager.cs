/*
 * Calls three Cfgmgr32 functions through P/Invoke to resolve a device instance ID to a device node
 * handle, read that node's container GUID, and list every present device instance ID. A caller
 * typically chains LocateDevNode into GetContainerId and compares the resulting GUIDs to group
 * endpoints that belong to one physical device. Every failure returns null or an empty list
 * instead of throwing. The only shared state is the static, read-only property key.
 */
using System.Runtime.InteropServices;

namespace CallControl.CallControlApp.Win;

/// <summary>
/// Implementation of <see cref="ISystemDevicesConfigManager"/> using Win32 API calls for PnP configuration manager.
/// Primarily needed to determine container-based identities of pairs of audio devices.
/// </summary>
sealed class WinSystemDevicesConfigManager : ISystemDevicesConfigManager
{
    /// <summary>
    /// CharSet.Unicode makes string arguments marshal as UTF-16, matching the W entry points named
    /// here.
    /// </summary>
    static class NativeMethods
    {
        [DllImport("Cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
        internal static extern int CM_Locate_DevNodeW(
            out uint pdnDevInst,
            string? pDeviceId,
            uint ulFlags);

        /// <summary>
        /// Sequential layout mirrors the native key: a GUID followed by a 32-bit property
        /// identifier.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        [DllImport("Cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)]
        internal static extern int CM_Get_DevNode_PropertyW(
            uint dnDevInst,
            ref DEVPROPKEY propertyKey,
            out uint propertyType,
            byte[] propertyBuffer,
            ref uint propertyBufferSize,
            uint ulFlags);

        [DllImport("Cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
        internal static extern int CM_Get_Device_ID_List_SizeW(
            out uint pulLen,
            string? pszFilter,
            uint ulFlags);

        [DllImport("Cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
        internal static extern int CM_Get_Device_ID_ListW(
            string? pszFilter,
            char[] buffer,
            uint bufferLen,
            uint ulFlags);

        internal const int CR_SUCCESS = 0;
        internal const uint CM_LOCATE_DEVNODE_NORMAL = 0;
        internal const uint CM_GETIDLIST_FILTER_NONE = 0;
    }

    static WinSystemDevicesConfigManager()
    {        
        ContainerIdPropertyKey = new NativeMethods.DEVPROPKEY
        {
            fmtid = new Guid("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C"),
            pid = 2
        };
    }

    /// <summary>
    /// Property key for the container ID of a device node.
    /// </summary>
    /// <see href="https://learn.microsoft.com/en-us/windows-hardware/drivers/install/devpkey-device-containerid"/>
    private static readonly NativeMethods.DEVPROPKEY ContainerIdPropertyKey;

    /// <summary>
    /// Resolves a device instance ID (e.g. <c>SWD\MMDEVAPI\{guid}</c>) to an opaque location value
    /// of type <see cref="uint"/> (<c>DEVINST</c>) via <c>CM_Locate_DevNode</c>.
    /// </summary>
    public uint? LocateDevNode(string instanceId)
    {
        var result = NativeMethods.CM_Locate_DevNodeW(
            out uint devInst,
            instanceId,
            NativeMethods.CM_LOCATE_DEVNODE_NORMAL);

        // Any non-success return code becomes null, and the out value is discarded.
        return result == NativeMethods.CR_SUCCESS ? devInst : (uint?)null;
    }

    /// <summary>
    /// Retrieves the container GUID for a device instance via <c>CM_Get_DevNode_Property</c>.
    /// </summary>
    public Guid? GetContainerId(uint devInst)
    {
        // Copied to a local because the native call takes the key by ref, and a static readonly
        // field cannot be passed by ref outside the static constructor.
        var propertyKey = ContainerIdPropertyKey;

        // A Guid is 16 bytes. propertySize is in/out: it holds the buffer capacity on entry and
        // the byte count written on return.
        uint propertySize = 16;
        byte[] buffer = new byte[propertySize];
        uint propertyType;

        int result = NativeMethods.CM_Get_DevNode_PropertyW(
            devInst,
            ref propertyKey,
            out propertyType,
            buffer,
            ref propertySize,
            0);

        // A result is accepted only when the call succeeds and exactly 16 bytes were written; new
        // Guid(byte[]) reads them in the native GUID memory layout.
        return result == NativeMethods.CR_SUCCESS && propertySize == 16
            ? new Guid(buffer)
            : (Guid?)null;
    }

    /// <summary>
    /// Enumerates all present device instance IDs (PnP level) via <c>CM_Get_Device_ID_List</c>.
    /// </summary>
    public IReadOnlyList<string> GetDeviceInstanceIds()
    {
        // Two-step pattern: the first call gets the required length in chars, then a buffer of
        // that size is filled.
        int result = NativeMethods.CM_Get_Device_ID_List_SizeW(
            out uint bufferSize,
            null,
            NativeMethods.CM_GETIDLIST_FILTER_NONE);

        if (result != NativeMethods.CR_SUCCESS || bufferSize == 0)
        {
            return Array.Empty<string>();
        }

        var buffer = new char[bufferSize];

        result = NativeMethods.CM_Get_Device_ID_ListW(
            null,
            buffer,
            bufferSize,
            NativeMethods.CM_GETIDLIST_FILTER_NONE);

        // A failure of the second call yields an empty list, never a partial one.
        if (result != NativeMethods.CR_SUCCESS)
        {
            return Array.Empty<string>();
        }

        return ParseMultiSz(buffer);
    }

    private static IReadOnlyList<string> ParseMultiSz(ReadOnlySpan<char> buffer)
    {
        // The buffer holds IDs separated by NUL characters and ends with extra NULs;
        // RemoveEmptyEntries discards those, so "A\0B\0\0" gives ["A","B"].
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}
