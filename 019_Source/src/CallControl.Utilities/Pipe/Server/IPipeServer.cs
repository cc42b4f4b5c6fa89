/*
 * Server side of the pipe, with the same members as the client contract.
 */
namespace CallControl.Utilities.Pipe.Server;

public interface IPipeServer<TMessage> : IDisposable
{
	event Action<bool> OnConnected;
	event Action<TMessage> OnMessage;

	void Start();
	void Stop();

	void Send(TMessage message);
}
