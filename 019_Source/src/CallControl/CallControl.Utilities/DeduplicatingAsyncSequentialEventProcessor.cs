using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Utilities.Event;

/// <summary>
/// Deduplicating wrapper around AsyncSequentialEventProcessor.
/// 
/// Ensures that the same item is not processed multiple times in a row.
/// Also prevents posting the same instance more than once in the queue.
/// </summary>
public sealed class DeduplicatingAsyncSequentialEventProcessor<T> : IDisposable where T : notnull
{
    private readonly AsyncSequentialEventProcessor<T> _inner;
    /// <summary>
    /// This holds items that are queued or still being handled. Until an item's handler finishes,
    /// posting an equal item is rejected.
    /// </summary>
    private readonly HashSet<T> _pendingSet;
    private readonly object _lock = new();
    private int _disposed;

    public string Name => _inner.Name;

    /// <summary>
    /// Convenience constructor for synchronous handlers.
    /// </summary>
    public DeduplicatingAsyncSequentialEventProcessor(
        string name,
        Action<T> handler,
        ILogger<AsyncSequentialEventProcessor<T>> logger,
        IEqualityComparer<T>? equalityComparer = null)
        : this(name, WrapSyncHandler(handler), logger, equalityComparer)
    {
    }

    private static Func<T, Task> WrapSyncHandler(Action<T> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        return item =>
        {
            handler(item);
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Primary constructor for asynchronous handlers.
    /// </summary>
    public DeduplicatingAsyncSequentialEventProcessor(
        string name,
        Func<T, Task> handler,
        ILogger<AsyncSequentialEventProcessor<T>> logger,
        IEqualityComparer<T>? equalityComparer = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(logger);

        // The comparer defines "same item". The default uses Equals and GetHashCode, so records
        // compare by value.
        _pendingSet = new HashSet<T>(equalityComparer ?? EqualityComparer<T>.Default);
        _inner = new AsyncSequentialEventProcessor<T>(name, BuildWrappedHandler(handler), logger);
    }

    /// <summary>
    /// Checks whether the item is currently queued or being processed.
    /// </summary>
    public bool Contains(T item)
    {
        lock (_lock)
        {
            return _pendingSet.Contains(item);
        }
    }

    /// <summary>
    /// Posts an item if it is not already queued or being processed.
    /// Returns true if accepted.
    /// </summary>
    public bool Post(T item)
    {
        // This check is outside the lock, so a Post racing with Dispose can pass it and then
        // depends on what _inner.Post returns.
        if (Volatile.Read(ref _disposed) == 1)
        {
            return false;
        }

        lock (_lock)
        {
            if (!_pendingSet.Add(item))
            {
                return false;
            }

            // The item is added before posting. If the inner processor refuses it, the entry is
            // undone so the item is not left marked pending forever.
            if (!_inner.Post(item))
            {
                _pendingSet.Remove(item);
                return false;
            }
        }

        return true;
    }

    private Func<T, Task> BuildWrappedHandler(Func<T, Task> handler)
    {
        return async item =>
        {
            try
            {
                await handler(item).ConfigureAwait(false);
            }
            finally
            {
                // This runs in finally, so a handler that throws still releases the item for later
                // posts.
                lock (_lock)
                {
                    _pendingSet.Remove(item);
                }
            }
        };
    }

    public void Dispose()
    {
        // The exchange lets only the first of any concurrent Dispose calls dispose the inner
        // processor.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        _inner.Dispose();
        GC.SuppressFinalize(this);
    }
}
