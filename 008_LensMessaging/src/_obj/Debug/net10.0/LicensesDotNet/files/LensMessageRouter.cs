/*
 * Dispatches raw incoming cloud messages to typed handlers according to the message's name field.
 * RegisterHandler stores, per name, a wrapper that deserializes the whole body into the handler's
 * type and then calls the handler. Route reads only a header to find the name and then invokes the
 * matching wrapper with the same bytes. Null messages, blank names and unregistered names are
 * logged or ignored instead of throwing.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;

namespace LensControlService.LensMessaging;

/// <summary>
/// Routes incoming messages from the Lens to the corresponding message handlers.
/// </summary>
internal sealed class LensMessageRouter
{
    private readonly ILogger<LensMessageRouter> logger;
    /// <summary>
    /// Keys use the default string comparer, so names must match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, Func<byte[], CancellationToken, Task>> handlers;

    public LensMessageRouter(ILogger<LensMessageRouter> logger)
    {
        this.logger = logger;
        this.handlers = new Dictionary<string, Func<byte[], CancellationToken, Task>>();
    }

    public void RegisterHandler<T>(string messageName, Func<T, CancellationToken, Task> handler)
    {
        // Registering a name a second time replaces the earlier handler.
        this.handlers[messageName] = async (messageBytes, cancellation) =>
        {
            try
            {
                var message = DeserializeMessageBytes<T>(messageBytes);
                await handler(message, cancellation);
            }
            catch (Exception e)
            {
                // Failures from the handler itself also land here and are logged with the
                // deserialize wording; nothing is rethrown, so Route completes normally.
                this.logger.LogWarning(e, "Cannot deserialize Lens Cloud {MessageName} message into ({TypeName})", messageName, typeof(T).Name);
            }
        };
    }

    public async Task Route(Message message, CancellationToken cancellation)
    {
        if (message is null)
        {
            return;
        }

        var messageBytes = message.GetBytes();

        if (this.logger.IsEnabled(LogLevel.Trace))
        {
            string messageContent = Encoding.UTF8.GetString(messageBytes);
            this.logger.LogTrace("Received message from Lens: {MessageContent}", messageContent);
        }

        // The same bytes are parsed twice: here just for the name, and again into the handler's
        // type. Invalid JSON throws from here out of Route.
        var header = JsonSerializer.Deserialize<IncomingLensMessage>(messageBytes, Utilities.DefaultJsonOptions.DeserializeFromLens);

        if (header is null || string.IsNullOrWhiteSpace(header.Name))
        {
            this.logger.LogWarning("Received Lens message with empty name: {Header}", header);
            return;
        }

        if (!this.handlers.TryGetValue(header.Name, out var handler))
        {
            this.logger.LogWarning("No message handler registered for {MessageName}", header.Name);
            return;
        }

        await handler(messageBytes, cancellation);
    }

    private T DeserializeMessageBytes<T>(byte[] messageBytes)
    {
        var message = JsonSerializer.Deserialize<T>(messageBytes, Utilities.DefaultJsonOptions.DeserializeFromLens);
        if (message is null)
        {
            // A JSON null body becomes an exception that the registered wrapper catches and logs.
            throw new Exception("Deserialization returned null");
        }

        return message;
    }
}
