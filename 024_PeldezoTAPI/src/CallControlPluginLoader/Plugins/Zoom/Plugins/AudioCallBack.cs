using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom;

/// <summary>
/// The Zoom SDK library's callback for the Zoom client's audio events.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AudioCallBack(ref AudioResponseData audioResponseData);
