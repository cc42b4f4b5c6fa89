/*
 * Converts a struct to and from its marshalled byte layout by copying through a temporary
 * unmanaged buffer; its two method signatures fit the binary codec's delegates.
 */
using System;
using System.Runtime.InteropServices;

namespace CallControl.Utilities.Pipe.Message
{
    public static class MessageBinarySerializer<T> where T : struct
    {
        public static byte[] Serialize(T value)
        {
            int size = Marshal.SizeOf<T>();
            byte[] bytes = new byte[size];

            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // false because the newly allocated buffer holds no earlier structure that needs
                // freeing.
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                // Freed in finally so that a marshalling failure does not leak the buffer.
                Marshal.FreeHGlobal(ptr);
            }

            return bytes;
        }

        public static T Deserialize(byte[] bytes)
        {
            int size = Marshal.SizeOf<T>();
            // Checked first so that a short or long array is never copied into the fixed-size
            // buffer.
            if (bytes.Length != size)
                throw new ArgumentException($"Invalid byte array size. Expected {size}, got {bytes.Length}");

            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T))!;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
