namespace LensControlService.LensServiceApi.SocketServer;

using LensControlService.JsonMessageClient;

/// <summary>
/// One client of the socket server, to which messages of the types it subscribed to are sent.
/// </summary>
public interface IMessageSender
{
    void Send<T>(T message) where T : JsonMessage;

    void SendMultiple<T>(IEnumerable<T> messages) where T : JsonMessage;
}
