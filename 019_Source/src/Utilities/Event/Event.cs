using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CallControl.Utilities.Event
{
    /// <summary>
    /// Processes items from an unbounded multi-producer channel using an async handler, one item at
    /// a time but non-blocking with respect to producers.
    /// </summary>
    public class AsyncSequentialEventProcessor<T> : IDisposable
    {
        private readonly ILogger<AsyncSequentialEventProcessor<T>> _logger;
        private readonly Func<T, Task> _handler;
        private readonly Task _processingTask;
        private readonly Channel<T> _channel = Channel.CreateUnbounded<T>(new UnboundedChannelOptions
        {
            SingleReader = true // single reader ensures sequential processing
        });
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private readonly ManualResetEventSlim _processingTaskStartedEvent = new(false);

        /// <summary>
        /// Set once from 0 to 1 by Interlocked.Exchange in Dispose. After that, Post refuses new
        /// items.
        /// </summary>
        int _disposed;
        /// <summary>
        /// Approximate queue depth. It is incremented only after a successful write and decremented
        /// by the reader on dequeue, so a snapshot can be briefly off by the items in flight.
        /// </summary>
        int _count;
        public string Name { get; }

        public AsyncSequentialEventProcessor(
            string name,
            Action<T> handler,
            ILogger<AsyncSequentialEventProcessor<T>> logger
        ) : this(name, ValidateAndWrapHandler(handler), logger)
        {
        }

        /// <summary>
        /// Static so it can run in the constructor chain before the delegating constructor.
        /// Checking here makes a null Action fail at construction instead of on the first item.
        /// </summary>
        private static Func<T, Task> ValidateAndWrapHandler(Action<T> handler)
        {
            ArgumentNullException.ThrowIfNull(handler);
            return item =>
            {
                handler(item);
                return Task.CompletedTask;
            };
        }

        public AsyncSequentialEventProcessor(
            string name,
            Func<T, Task> handler,
            ILogger<AsyncSequentialEventProcessor<T>> logger
        )
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(handler);
            ArgumentNullException.ThrowIfNull(logger);

            Name = name;
            _handler = handler;
            _logger = logger;

            // Start single background task to process items sequentially
            _processingTask = Task.Run(ProcessChannelAsync, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Diagnostic snapshot only. Producers and the reader keep changing it.
        /// </summary>
        internal int QueueCount => Volatile.Read(in _count);

        internal bool IsProcessingTaskRunning => !_processingTask.IsCompleted;

        /// <summary>
        /// Enqueues an item for async processing with single concurrency
        /// </summary>
        public bool Post(T item)
        {
            // Once Dispose has completed the writer, TryWrite would fail too. This check logs a
            // distinct message and skips the channel.
            if (Volatile.Read(in _disposed) == 1)
            {
                _logger.LogWarning("[{Name}] Cannot enqueue item, EventHandler is disposed", Name);
                return false;
            }

            // Write to channel (asynchronous queuing)
            if (!_channel.Writer.TryWrite(item))
            {
                _logger.LogWarning("[{Name}] Failed to enqueue item", Name);
                return false;
            }

            // The logged count is the value after this increment.
            _logger.LogDebug("[{Name}] Item enqueued, queue count: {Count}", Name, Interlocked.Increment(ref _count));
            return true;
        }

        /// <summary>
        /// Waits for the processing task to start within the specified timeout.
        /// </summary>
        internal bool WaitForProcessingTaskStart(TimeSpan timeout)
        {
            return _processingTaskStartedEvent.Wait(timeout);
        }

        /// <summary>
        /// Continuously processes items from the channel sequentially (single concurrency)
        /// </summary>
        private async Task ProcessChannelAsync()
        {
            // Signal that the processing task has started
            _processingTaskStartedEvent.Set();

            _logger.LogInformation("[{Name}] EventHandler processing loop started", Name);

            try
            {
                // Cancelling the token makes ReadAllAsync throw OperationCanceledException, caught
                // below. Items still queued at that point are abandoned, not drained.
                await foreach (var item in _channel.Reader.ReadAllAsync(_cancellationTokenSource.Token).ConfigureAwait(false))
                {
                    // Decrement before the cancellation check so an item skipped by the break is
                    // still counted out.
                    Interlocked.Decrement(ref _count);

                    // Check if we should stop processing
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    // Handler faults are logged per item so that one failing item never ends the
                    // loop.
                    try
                    {
                        // Process items one at a time
                        await _handler(item).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[{Name}] Error processing item", Name);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("[{Name}] Processing loop cancelled", Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Name}] Unexpected error in processing loop", Name);
            }
            finally
            {
                _logger.LogInformation("[{Name}] EventHandler processing loop stopped", Name);
            }
        }

        public void Dispose()
        {
            // Makes Dispose idempotent and safe to call from several threads at once. Only the
            // first caller proceeds.
            var previouslyDisposed = Interlocked.Exchange(ref _disposed, 1);
            if (previouslyDisposed == 1)
                return;

            _logger.LogDebug("[{Name}] Disposing EventHandler", Name);

            // Cancel comes before TryComplete, so pending items are dropped rather than processed.
            // The wait is bounded at 5000 ms, so Dispose returns even if a handler hangs.
            try
            {
                // Cancel the processing
                _cancellationTokenSource.Cancel();

                // Complete the channel writer to stop accepting new items
                _channel.Writer.TryComplete();

                // Wait for the processing task to complete with a timeout (to prevent deadlock)
                if (!_processingTask.Wait(TimeSpan.FromMilliseconds(5000)))
                {
                    _logger.LogWarning("[{Name}] Processing task did not complete within timeout", Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Name}] Error during EventHandler disposal", Name);
            }
            finally
            {
                _cancellationTokenSource.Dispose();
                _processingTaskStartedEvent.Dispose();
            }

            GC.SuppressFinalize(this);

        }
    }
}
