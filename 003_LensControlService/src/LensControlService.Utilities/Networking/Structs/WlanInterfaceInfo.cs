/*
 * Declares sequential, Unicode-marshalled layouts for one WLAN interface entry and for a list
 * header that holds its first entry inline.
 */
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Networking.Structs;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WLAN_INTERFACE_INFO
{
    public Guid interfaceGuid;

    /// <summary>
    /// Marshalled as a fixed buffer of 256 characters, not as a pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string strInterfaceDescription;

    public int isState;
}

internal struct WLAN_INTERFACE_INFO_LIST
{
    public int dwNumberOfItems;
    public int dwIndex;
    public WLAN_INTERFACE_INFO interfaceInfo0;
}
