// The part that the stand-ins of the binary pipe links share (Jabber, Webex, Avaya one-X Agent): one fixed-size
// message struct after the other, as the app's pipe code frames them.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using CallControl.Utilities.Pipe.Message;

namespace Softphones;

public abstract class BinaryPipePeer<T>(string processName, string device) : SoftphonePeer(processName, device) where T : struct
{
    private readonly object writeLock = new();
    private readonly TaskCompletionSource linked = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Stream? pipe;

    /// <summary>Done once the link to the plugin is up for the first time.</summary>
    public Task Linked => linked.Task;

    /// <summary>Connects to the plugin's pipe, or waits until the plugin connects.</summary>
    protected abstract Task<Stream> ConnectAsync(CancellationToken token);

    protected virtual void OnConnected()
    {
    }

    protected abstract void OnMessage(T message);

    public override async Task RunAsync(CancellationToken token)
    {
        var buffer = new byte[Marshal.SizeOf<T>()];
        while (!token.IsCancellationRequested)
        {
            await using var connected = await ConnectAsync(token);
            pipe = connected;
            linked.TrySetResult();
            Print("connected to the plugin");
            OnConnected();
            try
            {
                while (true)
                {
                    await connected.ReadExactlyAsync(buffer, token);
                    OnMessage(MessageBinarySerializer<T>.Deserialize(buffer));
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException)
            {
                Print("the plugin went away");
            }
            finally
            {
                pipe = null;
            }
        }
    }

    protected void Write(T message)
    {
        lock (writeLock)
        {
            try
            {
                pipe?.Write(MessageBinarySerializer<T>.Serialize(message));
                pipe?.Flush();
            }
            catch (IOException e)
            {
                Print($"not sent: {e.Message}");
            }
        }
    }

    /// <summary>Connects as a client to a pipe that the plugin serves, trying again each second until it is there.</summary>
    protected static async Task<Stream> ConnectClientAsync(string pipeName, CancellationToken token)
    {
        while (true)
        {
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(1000, token);
                return client;
            }
            catch (TimeoutException)
            {
                await client.DisposeAsync();
            }
        }
    }
}
