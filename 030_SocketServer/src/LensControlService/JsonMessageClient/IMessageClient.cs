namespace LensControlService.JsonMessageClient;

/// <summary>
/// A client's connection to the service's socket API: it connects, and connects again after losing the service when
/// asked to, sends messages and hands each message it receives to the handlers registered for its type.
/// </summary>
public interface IMessageClient<TMessage>
{
    bool ReconnectAutomatically { get; set; }

    event Action? Connected;

    event Action? Disconnected;

    void RegisterMessageHandler<T>(Action<T> handler) where T : TMessage;

    void Start();

    void Stop();

    /// <summary>
    /// Sends a message; throws an <see cref="IOException"/> while there is no connection.
    /// </summary>
    void Send(TMessage message);
}
