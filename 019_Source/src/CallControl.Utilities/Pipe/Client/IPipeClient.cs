/*
 * Contract for a pipe client that sends and raises events for messages of one type.
 */
using CallControl.Utilities.Pipe.Message;

namespace CallControl.Utilities.Pipe.Client;

public interface IPipeClient<TMessage> : IDisposable
{
	event Action<bool> OnConnected;
	event Action<TMessage> OnMessage;

	void Start();
	void Stop();

	void Send(TMessage message);
}
