using System.Text;

namespace CallControl.Utilities.Pipe
{
    /// <summary>
    /// Repairs the strings of the softphone add-ins' binary pipe messages.
    /// </summary>
    public static class PipeStringEncoding
    {
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);

        /// <summary>
        /// A native add-in may copy UTF-8 text into a UTF-16 field, so that each two of its bytes read as one character:
        /// such a string is decoded again from its bytes as UTF-8. Strings that are plain ASCII, or whose bytes are not
        /// UTF-8 text, are returned as they are.
        /// </summary>
        public static string FixUtf8AsUtf16(string? value)
        {
            if (string.IsNullOrEmpty(value) || value.All(c => c < 0x80))
            {
                return value ?? string.Empty;
            }

            var bytes = Encoding.Unicode.GetBytes(value).AsSpan().TrimEnd((byte)0);
            if (bytes.Contains((byte)0))
            {
                return value;
            }

            try
            {
                return StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return value;
            }
        }
    }
}
