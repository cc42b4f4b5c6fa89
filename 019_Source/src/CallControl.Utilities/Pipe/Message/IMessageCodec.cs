/*
 * Reads and writes one message on a stream, with both operations async and cancellable.
 */
namespace CallControl.Utilities.Pipe.Message;

public interface IMessageCodec<TMessage>
{
	Task<TMessage> ReadAsync(Stream stream, CancellationToken cancellationToken);
	Task WriteAsync(Stream stream, TMessage message, CancellationToken cancellationToken);
}
