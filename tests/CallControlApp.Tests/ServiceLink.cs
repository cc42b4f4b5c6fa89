/*
 * Acts as the message client that the service code talks to. Tests switch the connection with
 * Connect and Disconnect, which raise the matching events, read what was sent from Sent, and push
 * incoming messages through Deliver.
 */
using LensControlService.JsonMessageClient;

namespace CallControlApp.Tests;

/// <summary>
/// The socket client's side that the service sees: connections come and go, and a send without one throws.
/// </summary>
internal sealed class ServiceLink : IMessageClient<JsonMessage>
{
    /// <summary>
    /// One handler per message type; registering the same type again replaces the earlier handler.
    /// </summary>
    private readonly Dictionary<Type, Action<JsonMessage>> handlers = [];
    private bool connected;

    public List<JsonMessage> Sent { get; } = [];

    public bool ReconnectAutomatically { get; set; }

    public event Action? Connected;

    public event Action? Disconnected;

    public void RegisterMessageHandler<T>(Action<T> handler) where T : JsonMessage =>
        handlers[typeof(T)] = message => handler((T)message);

    public void Start() { }

    public void Stop() { }

    public void Send(JsonMessage message)
    {
        if (!connected)
        {
            throw new IOException("Not connected");
        }

        Sent.Add(message);
    }

    public void Connect()
    {
        connected = true;
        Connected?.Invoke();
    }

    public void Disconnect()
    {
        connected = false;
        Disconnected?.Invoke();
    }

    /// <summary>
    /// Looks up the handler by exact runtime type, so a message with no registered handler throws
    /// KeyNotFoundException.
    /// </summary>
    public void Deliver(JsonMessage message) => handlers[message.GetType()](message);
}
