/*
 * Mirrors the Win32 STARTUPINFOW field by field in sequential order. CharSet.Unicode passes its
 * three string fields as UTF-16 pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace LensControlService.Interfaces;

/// <summary>
/// Win32 STARTUPINFOW, for starting a process as another user.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct STARTUPINFO
{
    /// <summary>
    /// Win32 requires cb to hold the structure's marshalled size, for example from Marshal.SizeOf,
    /// before it is passed to process creation.
    /// </summary>
    public uint cb;
    public string lpReserved;
    public string lpDesktop;
    public string lpTitle;
    public uint dwX;
    public uint dwY;
    public uint dwXSize;
    public uint dwYSize;
    public uint dwXCountChars;
    public uint dwYCountChars;
    public uint dwFillAttribute;
    public uint dwFlags;
    public short wShowWindow;
    public short cbReserved2;
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
}
