/*
 * Keeps a reconnecting connection to a stream that a subclass supplies, writes UTF-8 JSON text to
 * it, and splits the incoming bytes into complete JSON values raised through OnMessageReceived.
 * Start runs ClientLoopAsync on the thread pool. The loop obtains a stream from
 * GetConnectedStreamAsync, reports the connection through OnPipeConnected, and reads until end of
 * stream or an error. It then calls InvalidateStream and connects again, waiting 5 seconds after a
 * failed connect. currentStream is shared by the loop and SendMessage, and cts by Start, Stop and
 * the loop.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.AvayaWorkplace;

public abstract class AvayaWorkplacePipeClientBase : IAvayaWorkplacePipeClient, IDisposable
{
  /// <summary>
  /// Set to 1 through Interlocked on the first Dispose, so teardown runs once even when Dispose is
  /// called repeatedly or concurrently.
  /// </summary>
  private int disposed;

  /// <summary>
  /// Guards clientTask and the replacement of cts, so concurrent Start and Stop calls cannot launch
  /// two loops.
  /// </summary>
  private readonly object clientTaskLock = new();
  private Task? clientTask;
  private CancellationTokenSource cts = new();
  /// <summary>
  /// Written by the loop and read by SendMessage without a lock; it is null whenever no connection
  /// is open.
  /// </summary>
  private Stream? currentStream;

  /// <summary>
  /// The loop calls InvalidateStream after every session and every failed connect before it calls
  /// this again.
  /// </summary>
  public abstract Task<Stream?> GetConnectedStreamAsync(CancellationToken ct);
  public abstract void InvalidateStream();

  public event Action<bool>? OnPipeConnected;
  public event Action<string>? OnMessageReceived;

  private readonly ILogger<AvayaWorkplacePipeClientBase> logger;

  public AvayaWorkplacePipeClientBase(ILoggerFactory lf)
  {
    logger = lf.CreateLogger<AvayaWorkplacePipeClientBase>();
  }

  #region start stop

  public void Start()
  {
    lock (clientTaskLock)
    {
      // A completed or faulted task is replaced, so calling Start after the loop ended on its own
      // starts it again.
      if (clientTask != null && !clientTask.IsCompleted)
      {
        logger.LogWarning("AvayaWorkplacePipeClient already started.");
        return;
      }

      // A cancelled source cannot be reset, so one left by an earlier Stop is replaced; otherwise
      // the new loop would exit on its first check.
      if (cts.IsCancellationRequested)
      {
        cts.Dispose();
        cts = new CancellationTokenSource();
      }

      logger.LogInformation("Starting AvayaWorkplacePipeClient...");
      clientTask = Task.Run(ClientLoopAsync);
    }
  }

  public void Stop()
  {
    lock (clientTaskLock)
    {
      if (clientTask == null)
      {
        logger.LogDebug("AvayaWorkplacePipeClient not running, nothing to stop.");
        return;
      }

      logger.LogInformation("Stopping AvayaWorkplacePipeClient...");
      cts.Cancel();

      try
      {
        // Wait returns false on timeout instead of throwing, and Stop carries on regardless; an
        // AggregateException arises only if the task faulted or was cancelled.
        clientTask.Wait(TimeSpan.FromSeconds(5));
      }
      catch (AggregateException ex)
      {
        logger.LogWarning(ex, "Exception while waiting for client task to complete.");
      }

      InvalidateStream();
      clientTask = null;
      currentStream = null;
      logger.LogInformation("AvayaWorkplacePipeClient stopped.");
    }
  }
  #endregion

  public bool SendMessage(string jsonMessage)
  {
    try
    {
      // Copied to a local so the loop clearing currentStream between the check and the write
      // cannot cause a null reference; a write to a stream the loop has just disposed throws and
      // returns false.
      var stream = currentStream;
      if (stream == null)
      {
        logger.LogWarning("Cannot send message: not connected to AvayaWorkplace.");
        return false;
      }

      logger.LogInformation("AVAYA_Workplace Lens --> Avaya: {Message}", jsonMessage);

      // No delimiter or length prefix is added; the JSON text itself marks where the message ends.
      var messageBytes = Encoding.UTF8.GetBytes(jsonMessage);
      stream.Write(messageBytes, 0, messageBytes.Length);
      stream.Flush();
      return true;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error sending message to AvayaWorkplace.");
      return false;
    }
  }

  private async Task ClientLoopAsync()
  {
    while (!cts.Token.IsCancellationRequested)
    {
      try
      {
        // If this returns null, ReadMessagesAsync exits at once, and the loop reports a disconnect
        // and tries again with no delay.
        currentStream = await GetConnectedStreamAsync(cts.Token);

        logger.LogInformation("Connected to AvayaWorkplace pipe server.");
        OnPipeConnected?.Invoke(true);

        try
        {
          // ReadMessagesAsync catches cancellation and read errors itself and returns, so after a
          // cancelled read it is usually the while condition, not this catch, that ends the loop.
          await ReadMessagesAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
          logger.LogInformation("Client loop cancelled.");
          break;
        }
        catch (Exception ex)
        {
          logger.LogError(ex, "Error in client loop.");
        }
        finally
        {
          // Runs on every exit from a session, so the next pass requests a new connection instead
          // of reusing the closed one.
          InvalidateStream();
          currentStream = null;
        }

        // Raised only after a connect that succeeded; a failed connect raises no false event.
        OnPipeConnected?.Invoke(false);
      }
      catch (OperationCanceledException)
      {
        logger.LogInformation("Client loop cancelled during connect.");
        break;
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to connect to AvayaWorkplace. Retrying in 5 seconds...");
        InvalidateStream();
        currentStream = null;

        try
        {
          await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
        }
        catch (OperationCanceledException)
        {
          break;
        }
      }
    }

    logger.LogInformation("Client loop exited.");
  }

  private async Task ReadMessagesAsync(CancellationToken cancellationToken)
  {
    // A message longer than 4096 bytes arrives over several reads and is assembled in
    // messageBuilder.
    var buffer = new byte[4096];
    var messageBuilder = new StringBuilder();

    while (currentStream != null && !cancellationToken.IsCancellationRequested)
    {
      try
      {
        var bytesRead = await currentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

        if (bytesRead == 0)
        {
          logger.LogInformation("AvayaWorkplace disconnected.");
          break;
        }

        // Trailing NUL padding is removed from each chunk, and leading NULs from the accumulated
        // text below, so NUL bytes between messages are dropped.
        var chunk = Encoding.UTF8.GetString(buffer, 0, bytesRead).TrimEnd('\0');
        messageBuilder.Append(chunk);

        // Check if we have complete JSON messages
        var currentMessage = messageBuilder.ToString().TrimStart('\0');
        int messageLength;
        // Complete values are removed from the front one at a time. For example, the text
        // {"a":1}{"b": gives length 7, raises {"a":1}, and leaves {"b": for the next read.
        while ((messageLength = GetCompleteJsonLength(currentMessage)) > 0)
        {
          // The reader counts leading whitespace in the length, and Trim removes it from the
          // raised copy only.
          var message = currentMessage.Substring(0, messageLength).Trim();
          logger.LogInformation("AVAYA_Workplace Avaya --> Lens: {Message}", message);
          OnMessageReceived?.Invoke(message);
          currentMessage = currentMessage.Substring(messageLength).TrimStart('\0');
        }
        // Keeps only the unfinished tail, so text already raised does not build up.
        messageBuilder.Clear().Append(currentMessage);
      }
      catch (OperationCanceledException)
      {
        logger.LogInformation("Read operation cancelled.");
        break;
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Error reading from pipe.");
        break;
      }
    }
  }

  /// <summary>
  /// Returns the character length of the first complete JSON value, or -1 if none is complete. The
  /// text is re-encoded, the reader reads the first token, and TrySkip jumps to its matching end,
  /// returning false while the closing brace has not yet arrived. Empty text makes Read return
  /// false, and malformed text throws JsonException; both give -1.
  /// </summary>
  private static int GetCompleteJsonLength(string message)
  {
    try
    {
      var bytes = Encoding.UTF8.GetBytes(message);
      var reader = new Utf8JsonReader(bytes, isFinalBlock: false, state: default);
      if (!reader.Read())
      {
        return -1;
      }

      if ((reader.TokenType == JsonTokenType.StartObject || reader.TokenType == JsonTokenType.StartArray) && !reader.TrySkip())
      {
        return -1;
      }

      // BytesConsumed counts bytes, so they are decoded back to a char count for Substring. For
      // example, {"n":"é"} is 10 bytes but 9 characters.
      return Encoding.UTF8.GetString(bytes, 0, (int)reader.BytesConsumed).Length;
    }
    catch (JsonException)
    {
      return -1;
    }
  }

  public void Dispose()
  {
    if (Interlocked.CompareExchange(ref disposed, 1, 0) == 0)
    {
      Stop();
      cts.Dispose();
    }
  }
}
