using System;
using System.Runtime.InteropServices;

namespace LensControlService.Interfaces;

/// <summary>
/// Win32 SECURITY_ATTRIBUTES, for starting a process as another user.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SECURITY_ATTRIBUTES
{
    public uint nLength;
    public IntPtr lpSecurityDescriptor;
    public bool bInheritHandle;
}
