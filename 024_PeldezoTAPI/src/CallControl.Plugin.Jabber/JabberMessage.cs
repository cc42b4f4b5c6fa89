/*
 * Defines a byte-packed, fixed-size message record for native interop: four leading values, then
 * inline Unicode text fields and fixed byte blocks, then a trailing uint. The constructor checks
 * the input, rejecting over-long text and wrongly sized byte arrays before the value is marshaled.
 */
using System;
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// Sequential layout with Pack = 1 keeps the fields in declared order with no padding, so the
    /// native side must use the same order and packing; CharSet.Unicode makes the inline text two
    /// bytes per character.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct JabberMessage
    {
        /// <summary>
        /// These sizes feed both the MarshalAs SizeConst values and the constructor checks, so one
        /// change moves both the inline buffer and the accepted input; devicePath, for example,
        /// takes 2048 bytes inline.
        /// </summary>
        private const int DevicePathLength = 1024;
        private const int NameLength = 256;
        private const int NumberLength = 128;
        private const int OptionLength = 64;
        private const int ValueLength = 64;
        
        public MessageType msgId;
        public JabberCallState state;
        public DeviceState device;
        public uint id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DevicePathLength)]
        public string devicePath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
        public string name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NumberLength)]
        public string number;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = OptionLength)]
        public byte[] option;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ValueLength)]
        public byte[] value;
        
        public uint pid;

        public JabberMessage(MessageType msgId, JabberCallState state, DeviceState device, uint id, string devicePath, string name, string number, byte[] option, byte[] value, uint pid)
        {
            this.msgId = msgId;
            this.state = state;
            this.device = device;
            this.id = id;

            this.devicePath = ValidateStringValue(devicePath, DevicePathLength);
            this.name = ValidateStringValue(name, NameLength);
            this.number = ValidateStringValue(number, NumberLength);
            this.option = ValidateByteArrayValue(option, OptionLength);
            this.value = ValidateByteArrayValue(value, ValueLength);

            this.pid = pid;
        }

        private static string ValidateStringValue(string value, int maxLength)
        {
            // Null and empty strings pass unchanged; otherwise up to maxLength characters pass, so
            // a 128-character number is kept while 129 throws.
            if (!string.IsNullOrEmpty(value) && value.Length > maxLength)
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"String length exceeds maximum of {maxLength} characters.");
            }

            return value;
        }

        private static byte[] ValidateByteArrayValue(byte[] value, int targetLength)
        {
            // Byte arrays, unlike strings, must be non-null and exactly targetLength long; a
            // 63-byte option throws just as null does.
            if (value == null || value.Length != targetLength)
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"Byte array length is not equal to {targetLength} elements.");
            }

            return value;
        }
    }
}
