/*
 * Frames each message as exactly Marshal.SizeOf<TMessage>() bytes with no length prefix, so both
 * ends must agree on the struct layout; the supplied delegates do the byte conversion itself.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Utilities.Pipe.Message
{
    public sealed class MessageBinaryCodec<TMessage> : IMessageCodec<TMessage> where TMessage : struct
    {
        private readonly int _size;
        private readonly Func<TMessage, byte[]> _serialize;
        private readonly Func<byte[], TMessage> _deserialize;

        public MessageBinaryCodec(Func<TMessage, byte[]> serialize, Func<byte[], TMessage> deserialize)
        {
            _size = Marshal.SizeOf<TMessage>();
            _serialize = serialize;
            _deserialize = deserialize;
        }

        public async Task<TMessage> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[_size];
            // ReadExactlyAsync throws EndOfStreamException if the stream ends partway through a
            // frame, and the pipe loops treat that as a disconnect.
            await stream.ReadExactlyAsync(buffer, 0, _size, cancellationToken);
            return _deserialize(buffer);
        }

        public async Task WriteAsync(Stream stream, TMessage message, CancellationToken cancellationToken)
        {
            var bytes = _serialize(message);
            // A wrong-size buffer would shift every later frame on the reader, so it is refused
            // before anything is written; for example, a struct of two int fields must be 8 bytes.
            if (bytes.Length != _size)
                throw new InvalidOperationException($"Serialized message size {bytes.Length} does not match expected size {_size}.");

            await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
