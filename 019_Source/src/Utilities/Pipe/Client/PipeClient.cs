/*
 * Connects to a named pipe server from a background loop and reconnects after each session ends,
 * raising OnConnected around each session and OnMessage for every message the codec decodes. Start
 * launches ClientLoopAsync, which builds a fresh stream for each attempt, connects, and then hands
 * the stream to HandleServerAsync until the server disconnects or the token fires. Send runs on
 * the caller's thread against the same shared _pipeClient, and _sendLock keeps concurrent writes
 * from interleaving. Stop cancels the loop and blocks until it ends, after which Start may run
 * again; Dispose calls Stop once.
 */
using CallControl.Utilities.Pipe.Message;

using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Utilities.Pipe.Client
{
    public class PipeClient<TMessage> : IPipeClient<TMessage>
    {
        private readonly ILogger _logger;
        private readonly PipeClientConfig _config;
        private readonly IMessageCodec<TMessage> _codec;

        /// <summary>
        /// Serialises Start calls so that two callers cannot each create a client loop task.
        /// </summary>
        private readonly object _clientTaskLock = new();
        /// <summary>
        /// Allows one codec write at a time, so two concurrent Send calls cannot mix their bytes on
        /// the pipe.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private Task? _clientTask;
        /// <summary>
        /// InitializePipeClient replaces this on every connection attempt, while Send and the
        /// receive loop read it from other threads.
        /// </summary>
        private NamedPipeClientStream? _pipeClient;
        /// <summary>
        /// Stop cancels this source, and Start swaps in a new one when it finds it already
        /// canceled.
        /// </summary>
        private CancellationTokenSource _cts = new();
        private int _disposed;

        /// <summary>
        /// Raised with true after each successful connect and with false when that session's
        /// receive loop ends, both on the loop's background thread.
        /// </summary>
        public event Action<bool>? OnConnected;
        public event Action<TMessage>? OnMessage;

        public PipeClient(PipeClientConfig config, IMessageCodec<TMessage> codec, ILogger logger)
        {
            _logger = logger;
            _config = config;
            _codec = codec;

            // These checks run after the fields are assigned; a blank ClientName, PipeName or
            // ServerName makes the constructor throw.
            if (string.IsNullOrWhiteSpace(_config.ClientName))
                throw new ArgumentException("ClientName must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.PipeName))
                throw new ArgumentException("PipeName must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.ServerName))
                throw new ArgumentException("ServerName must be provided", nameof(config));
        }

        public void Start()
        {
            lock (_clientTaskLock)
            {
                // A second Start while a loop task exists only logs a warning; Stop clears the
                // task, so a later Start can run again.
                if (_clientTask != null)
                {
                    _logger.LogWarning("'{ClientName}' is already running", _config.ClientName);
                    return;
                }

                // If the CTS is canceled (stale from a prior Stop), create a new one.
                if (_cts.IsCancellationRequested)
                {
                    _cts.Dispose();
                    _cts = new CancellationTokenSource();
                }

                _clientTask = Task.Run(ClientLoopAsync);
            }
        }

        public void Stop()
        {
            try
            {
                // Cancelling makes ConnectAsync, the receive read or the reconnection delay throw,
                // which ends ClientLoopAsync.
                _cts.Cancel();

                // Blocks the caller until the loop has finished; only then is the stream disposed
                // and cleared.
                _clientTask?.Wait();
                _clientTask = null;

                _pipeClient?.Dispose();
                _pipeClient = null;

                _logger.LogInformation("'{ClientName}' stopped", _config.ClientName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while stopping '{ClientName}'", _config.ClientName);
            }
        }

        public void Send(TMessage message)
        {
            try
            {
                // Messages sent while disconnected are dropped with a warning, not queued.
                if (_pipeClient == null || !_pipeClient.IsConnected)
                {
                    _logger.LogWarning("'{ClientName}' not connected - skipping send", _config.ClientName);
                    return;
                }

                // Not awaited, so Send returns before the write finishes; SendCoreAsync logs its
                // own failures because nothing observes the task.
                _ = SendCoreAsync(_pipeClient, message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while sending message on '{ClientName}'", _config.ClientName);
            }
        }

        /// <summary>
        /// The stream is passed in, so the write uses the instance that was connected when Send
        /// checked it, even if the loop has since replaced _pipeClient.
        /// </summary>
        private async Task SendCoreAsync(NamedPipeClientStream pipe, TMessage message)
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // CancellationToken.None means Stop does not interrupt a write that is already
                // under way.
                await _codec.WriteAsync(pipe, message, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while sending message on '{ClientName}'", _config.ClientName);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Dispose()
        {
            var alreadyDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            if (alreadyDisposed)
                return;

            Stop();
            _cts.Dispose();
        }

        private async Task ClientLoopAsync()
        {
            _logger.LogInformation("'{ClientName}' started", _config.ClientName);

            try
            {
                // Captured once, so a new source created by a later Start does not affect this
                // run.
                var token = _cts.Token;

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Each attempt starts from a newly created stream, and the previous one is
                        // disposed first.
                        InitializePipeClient();

                        _logger.LogInformation("Connecting to server on '{ClientName}'...", _config.ClientName);
                        // Waits with no timeout until the server's pipe is available or the token
                        // is cancelled.
                        await _pipeClient!.ConnectAsync(token);

                        if (!_pipeClient.IsConnected)
                        {
                            _logger.LogWarning("ConnectAsync completed but pipe is not connected on '{ClientName}', skipping.", _config.ClientName);
                            // Retries at once, without the reconnection delay.
                            continue;
                        }

                        _logger.LogInformation("Connected to server on '{ClientName}'", _config.ClientName);
                        OnConnected?.Invoke(true);

                        // Returns after the session ends by disconnect, cancellation or error; the
                        // loop then reconnects straight away, because the delay below applies only
                        // to exceptions thrown in this block.
                        await HandleServerAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("'{ClientName}' loop cancelled", _config.ClientName);
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in '{ClientName}' loop", _config.ClientName);

                        // A null or non-positive value retries immediately, while 2000 waits two
                        // seconds before the next InitializePipeClient. A cancellation during this
                        // wait escapes this handler and reaches the outer catch, which ends the
                        // loop.
                        if (_config.ReconnectionDelayMilliseconds is > 0)
                        {
                            _logger.LogInformation(
                                "Waiting {DelayMs}ms before reconnecting '{ClientName}'...",
                                _config.ReconnectionDelayMilliseconds,
                                _config.ClientName
                            );
                            await Task.Delay(_config.ReconnectionDelayMilliseconds.Value, token);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in '{ClientName}' ClientLoopAsync", _config.ClientName);
            }
            finally
            {
                // Disposes the stream if it is still connected when the loop ends.
                DisconnectPipeClient();
                _logger.LogInformation("'{ClientName}' finished", _config.ClientName);
            }
        }

        private async Task HandleServerAsync(CancellationToken token)
        {
            try
            {
                // Reads one decoded message per pass, and OnMessage handlers run inline, so the
                // next read waits for them.
                while ((_pipeClient?.IsConnected ?? false) && !token.IsCancellationRequested)
                {
                    var message = await _codec.ReadAsync(_pipeClient!, token);
                    OnMessage?.Invoke(message);
                }
            }
            catch (EndOfStreamException)
            {
                _logger.LogInformation("Server disconnected from '{ClientName}'", _config.ClientName);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Server handling on '{ClientName}' canceled", _config.ClientName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling server on '{ClientName}'", _config.ClientName);
            }
            finally
            {
                // Pairs with the OnConnected(true) raised before this method was called, however
                // the session ended.
                OnConnected?.Invoke(false);
            }
        }

        private void InitializePipeClient()
        {
            _logger.LogDebug("Initializing '{ClientName}'", _config.ClientName);

            // DisconnectPipeClient disposes only a connected stream; the Dispose that follows also
            // covers one that never connected.
            DisconnectPipeClient();
            _pipeClient?.Dispose();

            _pipeClient = new NamedPipeClientStream(
                _config.ServerName,
                _config.PipeName,
                _config.Direction,
                _config.Options
            );
        }

        private void DisconnectPipeClient()
        {
            // The client side closes by disposing the stream, and any exception is swallowed so
            // the loop's finally block cannot fail.
            if (_pipeClient != null && _pipeClient.IsConnected)
            {
                try { _pipeClient.Dispose(); }
                catch { }
            }
        }
    }
}
