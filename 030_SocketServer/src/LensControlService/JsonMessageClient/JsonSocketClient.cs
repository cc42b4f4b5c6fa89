/*
 * Runs a background loop that connects over TCP to the loopback address, reads newline-ended
 * lines, turns each into a JsonMessage and calls the handlers registered under its type name. Send
 * writes on the current connection's writer, which exists only between a connect and the end of
 * that connection's read. When the connection ends, the loop waits a second and tries again if
 * ReconnectAutomatically is set; otherwise it stops after one attempt.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// The socket API's client: it reads the service's port from "SocketPortNumber" in the key-value database, connects
/// to it on 127.0.0.1 and exchanges <see cref="JsonMessage"/> lines with it.
/// </summary>
public sealed class JsonSocketClient : IMessageClient<JsonMessage>
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(1);
    private readonly ILogger<JsonSocketClient> logger;
    private readonly IKeyValueDatabase database;
    /// <summary>
    /// Handlers are keyed by message type name, the same name the envelope's "Type" carries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<JsonMessage>> handlers = new();
    private readonly Lock sendLock = new();
    private CancellationTokenSource? stop;
    private StreamWriter? writer;

    public JsonSocketClient(ILogger<JsonSocketClient> logger, IKeyValueDatabase database)
    {
        this.logger = logger;
        this.database = database;
    }

    public bool ReconnectAutomatically { get; set; }

    public event Action? Connected;

    public event Action? Disconnected;

    public void RegisterMessageHandler<T>(Action<T> handler) where T : JsonMessage
    {
        void Handle(JsonMessage message) => handler((T)message);
        // Registering a second handler for the same type combines the delegates, so both run for
        // each message.
        handlers.AddOrUpdate(typeof(T).Name, Handle, (_, existing) => existing + Handle);
    }

    public void Start()
    {
        stop = new CancellationTokenSource();
        // The loop runs without being awaited; Stop ends it through the token.
        _ = RunAsync(stop.Token);
    }

    public void Stop() => stop?.Cancel();

    public void Send(JsonMessage message)
    {
        // The lock keeps concurrent sends from interleaving their lines and orders them against
        // the writer being set and cleared.
        lock (sendLock)
        {
            (writer ?? throw new IOException("Not connected to the Lens Control Service")).WriteLine(message.ToLine());
        }
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                await ConnectAndReadAsync(cancellation);
            }
            catch (Exception e)
            {
                // A failure caused by Stop is not logged.
                if (!cancellation.IsCancellationRequested)
                {
                    logger.LogDebug("No connection to the Lens Control Service: {Reason}", e.Message);
                }
            }

            if (!ReconnectAutomatically)
            {
                break;
            }

            // SuppressThrowing lets a cancelled delay return quietly, and the loop condition then
            // exits.
            await Task.Delay(RetryInterval, cancellation).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private async Task ConnectAndReadAsync(CancellationToken cancellation)
    {
        using var client = new TcpClient();
        // The port is read on every attempt, so a changed port is picked up on the next retry; a
        // value that is not a number throws here and counts as a failed attempt.
        await client.ConnectAsync(IPAddress.Loopback, int.Parse(database.Read("SocketPortNumber")), cancellation);
        using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        lock (sendLock)
        {
            // UTF-8 without a byte order mark and "\n" as line end match the envelope format;
            // AutoFlush sends each line at once.
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        logger.LogInformation("Connected to the Lens Control Service");
        Connected?.Invoke();
        try
        {
            // ReadLineAsync returns null when the service closes the stream, which ends this
            // connection.
            while (await reader.ReadLineAsync(cancellation) is { } line)
            {
                Dispatch(line);
            }
        }
        finally
        {
            lock (sendLock)
            {
                // Cleared so that Send throws an IOException until the next connection.
                writer = null;
            }

            logger.LogInformation("Disconnected from the Lens Control Service");
            Disconnected?.Invoke();
        }
    }

    private void Dispatch(string line)
    {
        // A line that fails to parse or a handler that throws is only logged; the connection keeps
        // reading.
        try
        {
            var message = JsonMessage.FromLine(line);
            if (handlers.TryGetValue(message.GetType().Name, out var handler))
            {
                handler(message);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to handle a message from the Lens Control Service");
        }
    }
}
