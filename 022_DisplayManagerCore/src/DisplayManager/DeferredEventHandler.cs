using Serilog;

namespace DisplayManagerCore
{
    /// <summary>
    /// Holds events until they are ready to be processed, so that a burst of notifications (a monitor that is
    /// plugged in sends several) is processed once. Adding an event that is already held restarts its wait.
    /// </summary>
    /// <typeparam name="T">The event type; equal events are the same event.</typeparam>
    public sealed class DeferredEventHandler<T> : IDisposable
    {
        private readonly List<(T Event, DateTime Time)> _events = new();
        private readonly Func<T, DateTime, bool> _isReady;
        private readonly Action<T> _process;
        private readonly CancellationTokenSource _cancellation;
        private readonly int _checkIntervalMs;
        private readonly Thread _worker;

        /// <param name="delayMs">How long events are held; it sets how often they are checked.</param>
        /// <param name="isReady">Whether an event, added at the given time, is ready to be processed.</param>
        /// <param name="process">Processes a ready event.</param>
        /// <param name="cancellationToken">Stops the processing.</param>
        public DeferredEventHandler(int delayMs, Func<T, DateTime, bool> isReady, Action<T> process, CancellationToken cancellationToken)
        {
            _isReady = isReady ?? throw new ArgumentNullException(nameof(isReady));
            _process = process ?? throw new ArgumentNullException(nameof(process));
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _checkIntervalMs = Math.Max(10, Math.Min(100, delayMs / 5));
            _worker = new Thread(Run) { Name = "DeferredEvents", IsBackground = true };
            _worker.Start();
        }

        public void AddEvent(T item)
        {
            lock (_events)
            {
                _events.RemoveAll(e => Equals(e.Event, item));
                _events.Add((item, DateTime.Now));
            }
        }

        public bool RemoveEvent(T item)
        {
            lock (_events)
            {
                return _events.RemoveAll(e => Equals(e.Event, item)) > 0;
            }
        }

        public bool HasEvent(T item)
        {
            lock (_events)
            {
                return _events.Any(e => Equals(e.Event, item));
            }
        }

        private void Run()
        {
            while (!_cancellation.Token.WaitHandle.WaitOne(_checkIntervalMs))
            {
                List<T> ready;
                lock (_events)
                {
                    ready = _events.Where(e => _isReady(e.Event, e.Time)).Select(e => e.Event).ToList();
                    _events.RemoveAll(e => ready.Contains(e.Event));
                }
                foreach (var item in ready)
                {
                    if (_cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    try
                    {
                        _process(item);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception while processing deferred event {item}: {ex.Message}");
                    }
                }
            }
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            if (Thread.CurrentThread != _worker && !_worker.Join(TimeSpan.FromSeconds(10)))
            {
                Log.Warning("Deferred event processing did not stop within timeout.");
            }
        }
    }
}
