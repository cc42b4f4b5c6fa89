using System;
using System.Runtime.InteropServices;

namespace LensControlService.Interfaces;

/// <summary>
/// Win32 PROCESS_INFORMATION of a started process.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PROCESS_INFORMATION
{
    public IntPtr hProcess;
    public IntPtr hThread;
    public uint dwProcessId;
    public uint dwThreadId;
}
