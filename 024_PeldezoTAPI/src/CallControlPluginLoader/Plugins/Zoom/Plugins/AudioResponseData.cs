using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom;

/// <summary>
/// An audio event of the Zoom client: its status and, for device events, the device it names.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct AudioResponseData
{
    public ZoomAudioCmdData audioStatus;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string deviceName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string deviceGUID;
}
