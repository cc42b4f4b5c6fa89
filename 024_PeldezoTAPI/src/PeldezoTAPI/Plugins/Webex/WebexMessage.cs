/*
 * Lays the message out byte for byte, with no padding, because of Pack = 1. Its strings are
 * fixed-width UTF-16 buffers and its byte arrays are fixed-length blocks, so every message
 * marshals to the same size.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Webex
{
    /// <summary>
    /// The binary message exchanged with the Webex add-in over the plugin's named pipe.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct WebexMessage
    {
        /// <summary>
        /// The three enums are int-backed and callId is a uint, so the header takes 4 × 4 = 16
        /// bytes. The two 256-character strings add 512 bytes each, callerNumber adds 256 bytes,
        /// and the two arrays add 64 bytes each, for 1424 bytes in all.
        /// </summary>
        public WebexMessageType messageType;
        public WebexCallState callState;
        public WebexDeviceState deviceState;
        public uint callId;

        /// <summary>
        /// SizeConst counts characters, including the terminating null, so at most 255 characters
        /// of the name survive marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string deviceSerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string callerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string callerNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] option;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] value;
    }
}
