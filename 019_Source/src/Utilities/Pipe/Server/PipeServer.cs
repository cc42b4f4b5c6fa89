/*
 * Hosts a named pipe server on a background loop that serves one client at a time, accepting a new
 * client after each disconnect and raising OnConnected and OnMessage for it. A named mutex acts as
 * a guard: if the name already exists, ServerLoopAsync returns before creating any pipe. Outgoing
 * messages pass through an unbounded channel that Send fills and DrainSendChannelAsync empties on
 * a second task, writing to whichever _pipeServer is connected at that moment. Start builds a
 * fresh channel and both tasks; Stop completes the channel, cancels the loop and waits for both
 * tasks, then releases the pipe and the mutex.
 */
using CallControl.Utilities.Pipe.Message;

using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CallControl.Utilities.Pipe.Server
{
    public class PipeServer<TMessage> : IPipeServer<TMessage>
    {
        private readonly ILogger _logger;
        private readonly PipeServerConfig _config;
        private readonly IMessageCodec<TMessage> _codec;

        private readonly object _serverTaskLock = new();
        private Task? _serverTask;
        private Task? _sendLoopTask;

        /// <summary>
        /// Each Start recreates this channel; it is null while stopped, which makes Send log and
        /// drop.
        /// </summary>
        private Channel<TMessage>? _sendChannel;
        /// <summary>
        /// InitializePipeServer swaps this per client while the drain task reads it, so each write
        /// works on a local snapshot.
        /// </summary>
        private NamedPipeServerStream? _pipeServer;
        /// <summary>
        /// Held only while the loop runs; Stop disposes it so that another server can claim the
        /// name.
        /// </summary>
        private Mutex? _mutex;
        private CancellationTokenSource _cts = new();
        private int _disposed;

        public event Action<bool>? OnConnected;
        public event Action<TMessage>? OnMessage;

        public PipeServer(PipeServerConfig config, IMessageCodec<TMessage> codec, ILogger logger)
        {
            _logger = logger;
            _config = config;
            _codec = codec;

            // A blank ServerName, PipeName or MutexName makes the constructor throw; beyond that,
            // ServerName is used only in log messages.
            if (string.IsNullOrWhiteSpace(_config.ServerName))
                throw new ArgumentException("ServerName must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.PipeName))
                throw new ArgumentException("PipeName must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.MutexName))
                throw new ArgumentException("MutexName must be provided", nameof(config));
        }

        public void Start()
        {
            lock (_serverTaskLock)
            {
                if (_serverTask != null)
                {
                    _logger.LogWarning("'{ServerName}' is already running", _config.ServerName);
                    return;
                }

                // If the CTS is canceled (stale from a prior Stop), create a new one.
                if (_cts.IsCancellationRequested)
                {
                    // Without a new source, a restarted loop would see the old cancellation and
                    // exit at once.
                    _cts.Dispose();
                    _cts = new CancellationTokenSource();
                }

                // Unbounded so Send(T) never blocks the caller. Single reader (drain loop),
                // multiple writers (any thread calling Send). No upper bound on memory use; the
                // drain loop processes messages serially in arrival order.
                _sendChannel = Channel.CreateUnbounded<TMessage>(new UnboundedChannelOptions
                {
                    SingleReader = true
                });

                _serverTask = Task.Run(ServerLoopAsync);
                // The reader is passed in, so the drain task keeps its own channel after Stop sets
                // _sendChannel to null.
                _sendLoopTask = Task.Run(() => DrainSendChannelAsync(_sendChannel.Reader));
            }
        }

        public void Stop()
        {
            try
            {
                // Close the channel for writes so any later Send is skipped and the
                // drain loop's ReadAllAsync terminates cleanly when the channel is drained.
                _sendChannel?.Writer.TryComplete();

                _cts.Cancel();
                // Blocks the caller until the accept-and-read loop exits.
                _serverTask?.Wait();
                _serverTask = null;

                _pipeServer?.Dispose();
                _pipeServer = null;

                // Queued messages the drain task has not yet reached find the pipe gone and are
                // dropped with a warning; the task ends once the completed channel is empty.
                _sendLoopTask?.Wait();
                _sendLoopTask = null;
                _sendChannel = null;

                // Releasing the mutex handle lets a later Start, in this process or another, pass
                // InitializeMutexIfNeeded.
                _mutex?.Dispose();
                _mutex = null;

                _logger.LogInformation("'{ServerName}' stopped", _config.ServerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while stopping '{ServerName}'", _config.ServerName);
            }
        }

        public void Send(TMessage message)
        {
            // Enqueue for the drain loop. Fire-and-forget: if the pipe is not connected at the time
            // the drain loop processes this item, it logs a warning and drops the message. This
            // prevents callers on high-volume threads from being blocked on pipe writes to a slow
            // or disconnected client.
            var ch = _sendChannel;
            // TryWrite on an unbounded channel fails only after Stop has completed the writer, and
            // the message is then dropped.
            if (ch == null || !ch.Writer.TryWrite(message))
                _logger.LogWarning("'{ServerName}' not connected - skipping send", _config.ServerName);
        }

        private async Task DrainSendChannelAsync(ChannelReader<TMessage> reader)
        {
            // Ends only when the channel is completed and drained, because it reads with
            // CancellationToken.None; messages are written one at a time, so writes cannot
            // interleave.
            await foreach (var message in reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
            {
                try
                {
                    // The snapshot keeps the check and the write on the same stream while the
                    // server loop may replace the field.
                    var ps = _pipeServer;
                    if (ps == null || !ps.IsConnected)
                    {
                        _logger.LogWarning("'{ServerName}' not connected - dropping queued send", _config.ServerName);
                        continue;
                    }

                    await _codec.WriteAsync(ps, message, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A client disconnect mid-drain must not stop the drain loop.
                    _logger.LogError(ex, "Error occurred while sending message on '{ServerName}'", _config.ServerName);
                }
            }
        }

        public void Dispose()
        {
            var alreadyDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            if (alreadyDisposed)
                return;

            Stop();
            _cts.Dispose();

            // Cleared after Stop so that no handler stays referenced once the server is disposed.
            OnConnected = null;
            OnMessage = null;
        }

        private async Task ServerLoopAsync()
        {
            _logger.LogInformation("'{ServerName}' started", _config.ServerName);

            try
            {
                // If the mutex name already exists, this server returns without ever listening,
                // and its drain task drops every queued message.
                if (!InitializeMutexIfNeeded())
                {
                    _logger.LogWarning("'{ServerName}' failed to initialize mutex", _config.ServerName);
                    return;
                }

                var token = _cts.Token;

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Each client gets a new server stream; the previous one is disconnected
                        // and disposed first.
                        InitializePipeServer();

                        _logger.LogInformation("Waiting for client to connect on '{ServerName}'...", _config.ServerName);
                        // Waits until a client connects or Stop cancels the token, which throws
                        // OperationCanceledException and ends the loop.
                        await _pipeServer!.WaitForConnectionAsync(token);
                        _logger.LogInformation("Client connected to '{ServerName}'", _config.ServerName);
                        OnConnected?.Invoke(true);

                        await HandleClientAsync(token);

                        // HandleClientAsync catches its own exceptions, so once it returns, this
                        // false is raised for the session.
                        OnConnected?.Invoke(false);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("'{ServerName}' loop cancelled", _config.ServerName);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are logged, and the next pass creates a new pipe
                        // immediately, with no delay.
                        _logger.LogError(ex, "Error in '{ServerName}' loop", _config.ServerName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in '{ServerName}' ServerLoopAsync", _config.ServerName);
            }
            finally
            {
                DisconnectPipeServer();
                _logger.LogInformation("'{ServerName}' finished", _config.ServerName);
            }
        }

        private async Task HandleClientAsync(CancellationToken token)
        {
            try
            {
                // Reads one message per pass; OnMessage handlers run inline on this task, so a
                // slow handler delays the next read.
                while ((_pipeServer?.IsConnected ?? false) && !token.IsCancellationRequested)
                {
                    var message = await _codec.ReadAsync(_pipeServer!, token);
                    OnMessage?.Invoke(message);
                }
            }
            catch (EndOfStreamException)
            {
                _logger.LogInformation("Client disconnected from '{ServerName}'", _config.ServerName);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Client handling on '{ServerName}' canceled", _config.ServerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling client on '{ServerName}'", _config.ServerName);
            }
        }

        private void InitializePipeServer()
        {
            _logger.LogDebug("Initializing '{ServerName}'", _config.ServerName);

            DisconnectPipeServer();
            _pipeServer?.Dispose();

            _pipeServer = new NamedPipeServerStream(
                _config.PipeName,
                _config.Direction,
                _config.MaxInstances,
                _config.TransmissionMode,
                _config.Options
            );
        }

        private void DisconnectPipeServer()
        {
            // Disconnect is called only for a connected stream; InitializePipeServer disposes the
            // stream afterwards.
            if (_pipeServer != null && _pipeServer.IsConnected)
                _pipeServer.Disconnect();
        }

        private bool InitializeMutexIfNeeded()
        {
            try
            {
                // initiallyOwned is false, so the mutex is never acquired and only the name's
                // existence is tested. A second server with the same MutexName gets isNew false
                // while the first still holds its handle.
                _mutex = new Mutex(false, _config.MutexName, out var isNew);
                if (!isNew)
                {
                    // Closes the handle to the existing mutex so that a server which will not run
                    // does not keep it open.
                    _mutex.Close();
                    _mutex = null;
                }

                return isNew;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "'{ServerName}' failed to create/open mutex", _config.ServerName);
                return false;
            }
        }
    }
}
