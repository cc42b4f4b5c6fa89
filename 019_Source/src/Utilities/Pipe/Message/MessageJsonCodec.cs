/*
 * Reads and writes JSON text with no delimiter or length prefix: the writer sends raw UTF-8, and
 * the reader returns the first accumulated prefix that parses as JSON as one message.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Utilities.Pipe.Message
{
    public sealed class MessageJsonCodec : IMessageCodec<string>
    {
        private const int DefaultBufferSize = 4096;

        public async Task<string> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[DefaultBufferSize];
            var builder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[Encoding.UTF8.GetMaxCharCount(DefaultBufferSize)];
            while (!cancellationToken.IsCancellationRequested)
            {
                // Reads one byte per call, so nothing past the end of the current message is taken
                // from the stream.
                var bytesRead = await stream.ReadAsync(buffer, 0, 1, cancellationToken);
                if (bytesRead == 0)
                    throw new EndOfStreamException();

                // The decoder holds a partial multi-byte UTF-8 sequence between calls and emits
                // the character only once all its bytes have arrived.
                var charCount = decoder.GetChars(buffer, 0, bytesRead, chars, 0);
                builder.Append(chars, 0, charCount);

                // The whole text is re-parsed after every byte; for {"a":1}, parsing fails until
                // the closing brace arrives, and then the 7 characters are returned.
                var accumulated = builder.ToString();
                if (IsCompleteJson(accumulated))
                    return accumulated;
            }

            throw new OperationCanceledException();
        }

        public async Task WriteAsync(Stream stream, string message, CancellationToken cancellationToken)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        private static bool IsCompleteJson(string text)
        {
            try
            {
                using var _ = JsonDocument.Parse(text);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
