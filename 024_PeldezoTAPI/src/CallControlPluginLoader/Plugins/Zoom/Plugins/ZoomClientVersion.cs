using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom;

/// <summary>
/// The Zoom client's version.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ZoomClientVersion
{
    public uint dwVerMajor;
    public uint dwVerMinor;
    public uint dwPatchLevel;
    public uint dwVerBuild;
}
